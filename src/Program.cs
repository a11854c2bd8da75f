using System;
using System.Windows.Forms;

namespace ElneLix
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var server = Environment.GetEnvironmentVariable("JALRARIX_SERVER");
            if (string.IsNullOrEmpty(server)) server = "https://jalrarix.vn";
            var form = new MainForm(new Api(server));
            do Application.Run(form);
            while ((form = Next(form, server)) != null);
        }

        /// <summary>After a window closes: the window in the other language with the same report, or null to end.</summary>
        internal static MainForm Next(MainForm closed, string server)
        {
            if (!closed.SwitchLang) return null;
            L.En = !L.En;
            // A new Api, because it sends the language (x-lang) from its constructor.
            return new MainForm(new Api(server), closed.Report);
        }
    }
}
