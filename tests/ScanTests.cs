/*
 * Checks the scanner from a text dump of machine classes. Each test writes a dump to a temp file
 * and points MACHINE_INI at it. It then runs Scanner.Scan and turns the report into display rows
 * with MainForm.SpecRows.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ElneLix.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Sections repeat once per instance, and DeviceId in the disk sections matches Number in
        /// MSFT_Disk and the reliability counters, tying boot and wear to disk 0.
        /// </summary>
        const string Laptop = @"
[Win32_ComputerSystem]
Manufacturer=ASUSTeK COMPUTER INC.
Model=ROG Zephyrus G14
PCSystemType=2
[Win32_Processor]
Name=AMD Ryzen 9 7940HS w/ Radeon 780M Graphics
NumberOfCores=8
NumberOfLogicalProcessors=16
[Win32_PhysicalMemory]
Capacity=8589934592
SMBIOSMemoryType=34
ConfiguredClockSpeed=0
Speed=4800
PartNumber=M425R1GB4BB0-CWM0D
[Win32_PhysicalMemory]
Capacity=8589934592
SMBIOSMemoryType=34
ConfiguredClockSpeed=0
Speed=4800
PartNumber=M425R1GB4BB0-CWM0D
[Win32_VideoController]
Name=NVIDIA GeForce RTX 4060 Laptop GPU
AdapterRAM=4293918720
[nvidia-smi]
name=NVIDIA GeForce RTX 4060 Laptop GPU
memory.total=8188
power.max_limit=115.00
[MSFT_PhysicalDisk]
DeviceId=0
FriendlyName=Micron 2400 MTFDKBA1T0QFM
Size=1024209543168
BusType=17
MediaType=4
[MSFT_PhysicalDisk]
DeviceId=1
FriendlyName=Kingston DataTraveler 3.0
Size=61530439680
BusType=7
MediaType=0
[MSFT_Disk]
Number=1
IsBoot=False
[MSFT_Disk]
Number=0
IsBoot=True
[MSFT_StorageReliabilityCounter]
DeviceId=0
Wear=6
";

        static ScanReport ScanOf(string machine)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, machine);
            Environment.SetEnvironmentVariable("MACHINE_INI", file);
            Repo.StubsOnPath();
            // The file is deleted in finally, so a scan that throws still removes it.
            try { return Scanner.Scan("elnelix/0.7.0"); }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ScanOfALaptopGivesItsRows()
        {
            L.En = true;
            var report = ScanOf(Laptop);
            // Each row is a label with a list of lines; the dictionary lets rows be checked by
            // their English label.
            var rows = MainForm.SpecRows(report).ToDictionary(r => r.Key, r => r.Value);

            Assert.Equal(new[] { "ASUS ROG Zephyrus G14" }, rows["Laptop"]);
            // Cores and threads come from 8 and 16 in the processor section. In the rows after
            // this, each module's 8589934592 bytes gives 8 GB. The boot disk's 1024209543168 bytes
            // shows as 1 TB, and its Wear of 6 gives health 94%. A memory.total of 8188 gives 8
            // GB, where AdapterRAM stops just under 4 GB.
            Assert.Equal(new[] { "AMD Ryzen 9 7940HS w/ Radeon 780M Graphics  ·  8 cores / 16 threads" }, rows["CPU"]);
            // Speed stands in for a ConfiguredClockSpeed of 0; the two equal modules are one line.
            Assert.Equal(new[] { "2 × 8 GB DDR5 4800 MHz  ·  M425R1GB4BB0-CWM0D", "Total 16 GB" }, rows["RAM"]);
            // The USB drive is left out.
            Assert.Equal(new[] { "Micron 2400 MTFDKBA1T0QFM  ·  1 TB  ·  NVMe  ·  Windows drive  ·  health 94%" }, rows["Storage"]);
            // VRAM and watts come from nvidia-smi, past WMI's 4 GB cap.
            Assert.Equal(new[] { "NVIDIA GeForce RTX 4060 Laptop GPU  ·  8 GB  ·  115 W" }, rows["Graphics card"]);
            Assert.False(rows.ContainsKey(MainForm.PsuKey));
            Assert.Equal("laptop", report.Chassis);
        }

        [Fact]
        public void AClassTheMachineLacksLeavesItsRowNotDetected()
        {
            L.En = true;
            // Only an operating system section is given, so every hardware class is missing.
            var report = ScanOf("[Win32_OperatingSystem]\nCaption=Microsoft Windows 10 Home\n");
            var rows = MainForm.SpecRows(report).ToDictionary(r => r.Key, r => r.Value);
            // Missing classes still give their keys, with empty line lists; an absent key would
            // make the indexer throw.
            Assert.Empty(rows["CPU"]);
            Assert.Empty(rows["Graphics card"]);
            Assert.Empty(rows["Storage"]);
            Assert.Equal("Microsoft Windows 10 Home", report.Os);
        }
    }
}
