// Stand-in for WMI (System.Management), which Mono doesn't implement: only what Scanner calls.
// Each query is answered from an INI file that describes one machine: a [ClassName] line starts
// one instance of that class, Key=Value lines give its properties as strings, a property not
// given is null. The file is $MACHINE_INI, else machine.ini beside this assembly.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal string ClassName;

        public object this[string name]
        {
            get { string v; return Props.TryGetValue(name, out v) ? v : null; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string cls;

        public ManagementObjectSearcher(string scope, string query)
        {
            // Only "SELECT … FROM Class" is asked; the namespace doesn't matter, class names are unique.
            cls = query.Substring(query.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Read().Where(o => string.Equals(o.ClassName, cls, StringComparison.OrdinalIgnoreCase)).ToList());
        }

        public void Dispose() { }

        static List<ManagementBaseObject> Read()
        {
            var path = Environment.GetEnvironmentVariable("MACHINE_INI");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "machine.ini");
            var all = new List<ManagementBaseObject>();
            ManagementBaseObject current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    current = new ManagementBaseObject { ClassName = line.Substring(1, line.Length - 2).Trim() };
                    all.Add(current);
                }
                else if (current != null && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    current.Props[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return all;
        }
    }
}
