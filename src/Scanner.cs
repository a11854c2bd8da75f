/*
 * Collects a hardware description of this PC into a ScanReport, whose member names and Order
 * values set the JSON sent to the server. Scan fills each part in its own Try and reads WMI
 * classes through Query, which returns every instance of a class or an empty list on any failure.
 * Gpus and Disks join several classes in C# by matching ids, and an NVIDIA adapter can take its
 * memory size and power limit from nvidia-smi instead. A part that throws leaves its field null or
 * its list empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace ElneLix
{
    // What is sent to jalrarix. No computer name, user name or serial number goes in: the window promises that.
    [DataContract]
    public class ScanReport
    {
        /// <summary>
        /// Agent is always written, even when null, while a member marked EmitDefaultValue = false
        /// is left out of the JSON when it is null.
        /// </summary>
        [DataMember(Name = "agent", Order = 1)] public string Agent;
        [DataMember(Name = "os", Order = 2, EmitDefaultValue = false)] public string Os;
        [DataMember(Name = "chassis", Order = 3, EmitDefaultValue = false)] public string Chassis;
        [DataMember(Name = "system", Order = 4, EmitDefaultValue = false)] public SystemInfo System;
        [DataMember(Name = "cpu", Order = 5, EmitDefaultValue = false)] public CpuInfo Cpu;
        /// <summary>
        /// The lists start empty, so a part that fails in Scan still serializes as an empty array
        /// instead of being left out.
        /// </summary>
        [DataMember(Name = "gpus", Order = 6)] public List<GpuInfo> Gpus = new List<GpuInfo>();
        [DataMember(Name = "board", Order = 7, EmitDefaultValue = false)] public BoardInfo Board;
        [DataMember(Name = "ram", Order = 8)] public List<RamInfo> Ram = new List<RamInfo>();
        [DataMember(Name = "disks", Order = 9)] public List<DiskInfo> Disks = new List<DiskInfo>();
        [DataMember(Name = "display", Order = 10, EmitDefaultValue = false)] public DisplayInfo Display;
        [DataMember(Name = "bench", Order = 11, EmitDefaultValue = false)] public BenchReport Bench;
    }

    [DataContract]
    public class SystemInfo
    {
        [DataMember(Name = "manufacturer", Order = 1, EmitDefaultValue = false)] public string Manufacturer;
        [DataMember(Name = "model", Order = 2, EmitDefaultValue = false)] public string Model;
    }

    [DataContract]
    public class CpuInfo
    {
        [DataMember(Name = "name", Order = 1)] public string Name;
        [DataMember(Name = "cores", Order = 2)] public int Cores;
        [DataMember(Name = "threads", Order = 3)] public int Threads;
    }

    [DataContract]
    public class GpuInfo
    {
        [DataMember(Name = "name", Order = 1)] public string Name;
        /// <summary>
        /// Nullable, so an unknown size, generation or power is left out instead of being sent as
        /// 0.
        /// </summary>
        [DataMember(Name = "vramBytes", Order = 2, EmitDefaultValue = false)] public long? VramBytes;
        [DataMember(Name = "pcieGen", Order = 3, EmitDefaultValue = false)] public int? PcieGen;
        [DataMember(Name = "tgpW", Order = 4, EmitDefaultValue = false)] public int? TgpW;
    }

    [DataContract]
    public class BoardInfo
    {
        [DataMember(Name = "manufacturer", Order = 1, EmitDefaultValue = false)] public string Manufacturer;
        [DataMember(Name = "product", Order = 2, EmitDefaultValue = false)] public string Product;
    }

    [DataContract]
    public class RamInfo
    {
        [DataMember(Name = "capacityBytes", Order = 1)] public long CapacityBytes;
        [DataMember(Name = "smbiosType", Order = 2, EmitDefaultValue = false)] public int? SmbiosType;
        [DataMember(Name = "speedMhz", Order = 3, EmitDefaultValue = false)] public int? SpeedMhz;
        [DataMember(Name = "partNumber", Order = 4, EmitDefaultValue = false)] public string PartNumber;
    }

    [DataContract]
    public class DiskInfo
    {
        [DataMember(Name = "model", Order = 1)] public string Model;
        [DataMember(Name = "sizeBytes", Order = 2)] public long SizeBytes;
        /// <summary>
        /// BusType and MediaType are the raw numbers from MSFT_PhysicalDisk and are always written,
        /// 0 included.
        /// </summary>
        [DataMember(Name = "busType", Order = 3)] public int BusType;
        [DataMember(Name = "mediaType", Order = 4)] public int MediaType;
        [DataMember(Name = "pcieGen", Order = 5, EmitDefaultValue = false)] public int? PcieGen;
        [DataMember(Name = "isBoot", Order = 6)] public bool IsBoot;
        [DataMember(Name = "healthPct", Order = 7, EmitDefaultValue = false)] public int? HealthPct;
    }

    [DataContract]
    public class DisplayInfo
    {
        [DataMember(Name = "width", Order = 1)] public int Width;
        [DataMember(Name = "height", Order = 2)] public int Height;
    }

    /// <summary>Reads this PC's hardware from WMI (and nvidia-smi for NVIDIA cards).</summary>
    public static class Scanner
    {
        const string Cimv2 = "root\\cimv2";
        const string Storage = "root\\Microsoft\\Windows\\Storage";
        /// <summary>
        /// The MSFT_PhysicalDisk BusType value for which Disks looks up a PCIe link generation.
        /// </summary>
        internal const int BusNvme = 17;

        /// <summary>Never throws: MainForm awaits it unguarded, so a part that can't be read stays empty.</summary>
        public static ScanReport Scan(string agent)
        {
            var r = new ScanReport { Agent = agent };
            // Only the first instance of a single-valued class is used, and an empty result leaves
            // the member null.
            Try(() => r.Os = Query(Cimv2, "Win32_OperatingSystem").Select(o => o["Caption"] as string).FirstOrDefault());
            Try(() =>
            {
                var cs = Query(Cimv2, "Win32_ComputerSystem").FirstOrDefault();
                if (cs == null) return;
                // Convert.ToInt32 turns a missing PCSystemType into 0, so such a machine is
                // reported as "desktop". System and Chassis are set only when a
                // Win32_ComputerSystem instance exists.
                r.System = new SystemInfo { Manufacturer = cs["Manufacturer"] as string, Model = cs["Model"] as string };
                // PCSystemType 2 is "Mobile".
                r.Chassis = Convert.ToInt32(cs["PCSystemType"]) == 2 ? "laptop" : "desktop";
            });
            Try(() => r.Board = Query(Cimv2, "Win32_BaseBoard").Select(o => new BoardInfo { Manufacturer = o["Manufacturer"] as string, Product = o["Product"] as string }).FirstOrDefault());
            Try(() => r.Cpu = Query(Cimv2, "Win32_Processor").Select(o => new CpuInfo
            {
                Name = (o["Name"] as string)?.Trim(),
                Cores = Convert.ToInt32(o["NumberOfCores"]),
                Threads = Convert.ToInt32(o["NumberOfLogicalProcessors"]),
            }).FirstOrDefault());
            // One entry per memory module. If Convert can't read one module's value, it throws,
            // and Try keeps the initial empty list, so every module is dropped, not just that one.
            Try(() => r.Ram = Query(Cimv2, "Win32_PhysicalMemory").Select(o =>
            {
                // ConfiguredClockSpeed is what the module runs at; older firmware leaves it 0.
                int speed = Convert.ToInt32(o["ConfiguredClockSpeed"]);
                // For example, ConfiguredClockSpeed 0 and Speed 4800 give 4800; if both are 0 or
                // missing, SpeedMhz stays null and is left out.
                if (speed == 0) speed = Convert.ToInt32(o["Speed"]);
                return new RamInfo
                {
                    CapacityBytes = Convert.ToInt64(o["Capacity"]),
                    SmbiosType = o["SMBIOSMemoryType"] == null ? (int?)null : Convert.ToInt32(o["SMBIOSMemoryType"]),
                    SpeedMhz = speed > 0 ? speed : (int?)null,
                    PartNumber = (o["PartNumber"] as string)?.Trim(),
                };
            }).ToList());
            Try(() => r.Gpus = Gpus());
            Try(() => r.Disks = Disks());
            Try(() =>
            {
                // Only the primary screen's bounds, in pixels, are reported.
                var b = Screen.PrimaryScreen.Bounds;
                r.Display = new DisplayInfo { Width = b.Width, Height = b.Height };
            });
            return r;
        }

        static List<GpuInfo> Gpus()
        {
            var gpus = Query(Cimv2, "Win32_VideoController").Select(o =>
            {
                // One GpuInfo per Win32_VideoController, with PcieGen from Pci.MaxLinkGen on its
                // PNPDeviceID; an AdapterRAM that is 0 or missing gives a null VramBytes.
                long ram = Convert.ToInt64(o["AdapterRAM"]);
                return new GpuInfo
                {
                    Name = (o["Name"] as string)?.Trim(),
                    VramBytes = ram > 0 ? ram : (long?)null,
                    PcieGen = Pci.MaxLinkGen(o["PNPDeviceID"] as string),
                };
            }).ToList();
            // AdapterRAM is a 32-bit value and stops at 4 GB; nvidia-smi knows the real size and the power limit.
            if (gpus.Any(g => g.Name != null && g.Name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0))
                foreach (var line in NvidiaSmi())
                {
                    // Each line holds name, memory.total in MiB and power.max_limit in W, in the
                    // order NvidiaSmi asks for them. A line that doesn't split into exactly three
                    // fields, such as one whose name contains a comma, is skipped.
                    var f = line.Split(',').Select(x => x.Trim()).ToArray();
                    // The line updates the first adapter whose WMI name equals the nvidia-smi
                    // name, ignoring case; a name with no match is skipped.
                    var g = f.Length == 3 ? gpus.FirstOrDefault(x => string.Equals(x.Name, f[0], StringComparison.OrdinalIgnoreCase)) : null;
                    if (g == null) continue;
                    // "[N/A]" and the like don't parse and leave the WMI value.
                    double mib, watts;
                    // For example, 8192 gives 8192 × 1024 × 1024 = 8,589,934,592 bytes; the value
                    // is cut to whole MiB before it is multiplied.
                    if (double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out mib)) g.VramBytes = (long)mib * 1024 * 1024;
                    // For example, 200.4 W becomes 200.
                    if (double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out watts)) g.TgpW = (int)Math.Round(watts);
                }
            return gpus;
        }

        /// <summary>The lines nvidia-smi prints, none when it is missing or fails.</summary>
        static IEnumerable<string> NvidiaSmi()
        {
            try
            {
                // noheader drops the column line and nounits the unit suffixes, so every output
                // line is one card's data.
                var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=name,memory.total,power.max_limit --format=csv,noheader,nounits")
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var p = Process.Start(psi))
                {
                    // The output is read to its end before WaitForExit, so a full pipe can't keep
                    // the process from exiting.
                    var text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // A nonzero exit code gives no lines. A missing executable makes Process.Start
                    // throw, and the catch also turns that into no lines.
                    return p.ExitCode == 0 ? text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                }
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// One DiskInfo per MSFT_PhysicalDisk instance; its DeviceId is the key that the other
        /// three classes are matched on, through Id.
        /// </summary>
        static List<DiskInfo> Disks()
        {
            var disks = new List<DiskInfo>();
            // The other classes only add details; each one that fails leaves them out.
            var parts = Query(Storage, "MSFT_Disk");
            var counters = Query(Storage, "MSFT_StorageReliabilityCounter");
            var drives = Query(Cimv2, "Win32_DiskDrive");
            foreach (var o in Query(Storage, "MSFT_PhysicalDisk"))
            {
                // IsBoot is true when an MSFT_Disk with the same Number reports IsBoot; a null
                // value converts to false, and a disk with no matching entry is not boot.
                var id = o["DeviceId"] as string;
                var d = new DiskInfo
                {
                    Model = (o["FriendlyName"] as string)?.Trim(),
                    SizeBytes = Convert.ToInt64(o["Size"]),
                    BusType = Convert.ToInt32(o["BusType"]),
                    MediaType = Convert.ToInt32(o["MediaType"]),
                    IsBoot = parts.Any(x => Id(x["Number"]) == id && Convert.ToBoolean(x["IsBoot"])),
                };
                // Only counters that have a Wear value count, and the first one is used: Wear 3
                // gives HealthPct 97. With none, HealthPct stays null and is left out.
                var wear = counters.Where(x => Id(x["DeviceId"]) == id && x["Wear"] != null).Select(x => Convert.ToInt32(x["Wear"])).ToList();
                if (wear.Count > 0) d.HealthPct = 100 - wear[0];
                // The link speed is the PCI controller's, and a disk's parent in the device tree is that controller.
                if (d.BusType == BusNvme)
                {
                    // Win32_DiskDrive's Index is matched against the physical disk's DeviceId.
                    var pnp = drives.Where(x => Id(x["Index"]) == id).Select(x => x["PNPDeviceID"] as string).FirstOrDefault();
                    if (pnp != null) d.PcieGen = Pci.MaxLinkGen(Pci.Parent(pnp));
                }
                disks.Add(d);
            }
            return disks;
        }

        /// <summary>WMI gives the disk number as a string in one class and a number in others.</summary>
        static string Id(object v)
        {
            // For example, the number 0 and the string "0" both become "0", so they compare equal
            // with ==. The invariant culture keeps the digits the same whatever the user's locale.
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>All instances of a class, none when the class can't be read. Joins and filters are done here in C#.</summary>
        static List<ManagementBaseObject> Query(string scope, string cls)
        {
            try
            {
                // ToList enumerates inside the try, so errors raised while the results are read
                // are caught along with those of the query itself.
                using (var s = new ManagementObjectSearcher(scope, "SELECT * FROM " + cls))
                    return s.Get().Cast<ManagementBaseObject>().ToList();
            }
            catch { return new List<ManagementBaseObject>(); }
        }

        static void Try(Action part)
        {
            // Any exception from a part is swallowed, and whatever the part assigned before
            // throwing stays in the report.
            try { part(); } catch { }
        }
    }
}
