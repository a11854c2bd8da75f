/*
 * Runs Blender's command-line benchmark launcher and turns its JSON output into a BenchReport.
 * RunAsync downloads the launcher into a per-user folder when it is missing, has it fetch Blender
 * and three scenes, and benchmarks the CPU. If the CPU run lists a supported GPU, that GPU is
 * benchmarked too, with fixed progress steps reported along the way. Every launcher call goes
 * through Run, which starts the process, keeps Windows power throttling off while it runs, and
 * throws BenchCancelled when the token set by RunAsync fires. Cancel kills the running process
 * tree through the shared current field, and Parse and Device reduce the launcher's rows to
 * per-scene samples-per-minute figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElneLix
{
    [DataContract]
    public class BenchReport
    {
        [DataMember(Name = "blender", Order = 1)] public string Blender;
        [DataMember(Name = "launcher", Order = 2, EmitDefaultValue = false)] public string Launcher;
        [DataMember(Name = "launcherChecksum", Order = 3, EmitDefaultValue = false)] public string LauncherChecksum;
        [DataMember(Name = "script", Order = 4, EmitDefaultValue = false)] public string Script;
        [DataMember(Name = "scriptChecksum", Order = 5, EmitDefaultValue = false)] public string ScriptChecksum;
        [DataMember(Name = "blenderChecksum", Order = 6, EmitDefaultValue = false)] public string BlenderChecksum;
        [DataMember(Name = "nonce", Order = 7, EmitDefaultValue = false)] public string Nonce;
        [DataMember(Name = "cpu", Order = 8, EmitDefaultValue = false)] public BenchDevice Cpu;
        [DataMember(Name = "gpu", Order = 9, EmitDefaultValue = false)] public BenchDevice Gpu;
    }

    [DataContract]
    public class BenchDevice
    {
        [DataMember(Name = "name", Order = 1)] public string Name;
        [DataMember(Name = "type", Order = 2)] public string Type;
        [DataMember(Name = "scenes", Order = 3)] public BenchScenes Scenes;
        /// <summary>
        /// Device fills this only for the CPU; for a GPU it stays null and is left out of the JSON.
        /// </summary>
        [DataMember(Name = "threads", Order = 4, EmitDefaultValue = false)] public int? Threads;
        [DataMember(Name = "runs", Order = 5, EmitDefaultValue = false)] public List<BenchRun> Runs;
        /// <summary>
        /// The sum of the three scenes' samples per minute, or 0 with no scenes; for example, 120 +
        /// 60 + 30 gives 210.
        /// </summary>
        public double Score { get { return Scenes == null ? 0 : Scenes.Monster + Scenes.Junkshop + Scenes.Classroom; } }
    }

    [DataContract]
    public class BenchRun
    {
        [DataMember(Name = "scene", Order = 1)] public string Scene;
        [DataMember(Name = "sceneChecksum", Order = 2, EmitDefaultValue = false)] public string SceneChecksum;
        [DataMember(Name = "samples", Order = 3)] public long Samples;
        [DataMember(Name = "seconds", Order = 4)] public double Seconds;
        [DataMember(Name = "timeLimit", Order = 5, EmitDefaultValue = false)] public double? TimeLimit;
    }

    [DataContract]
    public class BenchScenes
    {
        [DataMember(Name = "monster", Order = 1)] public double Monster;
        [DataMember(Name = "junkshop", Order = 2)] public double Junkshop;
        [DataMember(Name = "classroom", Order = 3)] public double Classroom;
    }

    // One row of the launcher's `--json` output (one scene on one device).
    [DataContract]
    internal class RunEntry
    {
        [DataMember(Name = "scene")] public SceneLabel Scene;
        [DataMember(Name = "blender_version")] public Version Blender;
        [DataMember(Name = "benchmark_launcher")] public SceneLabel Launcher;
        [DataMember(Name = "benchmark_script")] public SceneLabel Script;
        [DataMember(Name = "system_info")] public SysInfo System;
        [DataMember(Name = "device_info")] public DevInfo Device;
        [DataMember(Name = "stats")] public Stats Stats;
    }

    [DataContract]
    internal class SceneLabel
    {
        [DataMember(Name = "label")] public string Text;
        [DataMember(Name = "checksum")] public string Checksum;
    }

    [DataContract]
    internal class Version
    {
        [DataMember(Name = "version")] public string Text;
        [DataMember(Name = "checksum")] public string Checksum;
    }

    [DataContract]
    internal class SysInfo
    {
        [DataMember(Name = "devices")] public List<Dev> Devices;
    }

    [DataContract]
    internal class DevInfo
    {
        [DataMember(Name = "device_type")] public string Type;
        [DataMember(Name = "compute_devices")] public List<Dev> Devices;
        [DataMember(Name = "num_cpu_threads")] public int? Threads;
    }

    [DataContract]
    internal class Dev
    {
        [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "is_display")] public bool? IsDisplay;
    }

    [DataContract]
    internal class Stats
    {
        [DataMember(Name = "samples_per_minute")] public double? Spm;
        [DataMember(Name = "number_of_samples")] public long? Samples;
        [DataMember(Name = "time_for_samples")] public double? Seconds;
        [DataMember(Name = "time_limit")] public double? TimeLimit;
    }

    /// <summary>
    /// Run throws this when the token is cancelled. RunAsync rethrows it past its broad catches, so
    /// a stop is not handled as a failed GPU run.
    /// </summary>
    public class BenchCancelled : Exception { }

    /// <summary>Runs Blender's benchmark tool (<c>benchmark-launcher-cli</c>) and reads back its JSON.</summary>
    public class Bench
    {
        /// <summary>The Blender release we benchmark with.</summary>
        public const string BlenderVersion = "4.5.0";
        const string LauncherVersion = "3.3.0";
        const string LauncherUrl = "https://download.blender.org/release/BlenderBenchmark2.0/launcher/benchmark-launcher-cli-3.3.0-windows.zip";
        /// <summary>
        /// These names go on every launcher command line in this order and are matched against the
        /// scene labels in the output by Device.
        /// </summary>
        static readonly string[] Scenes = { "monster", "junkshop", "classroom" };
        /// <summary>
        /// The supported GPU back-ends in order of preference. A card's index in this array is the
        /// first key when RunAsync picks a card.
        /// </summary>
        static readonly string[] GpuApis = { "OPTIX", "HIP", "ONEAPI" };
        /// <summary>
        /// These flags fill the ControlMask of the power-throttling structure that Boost passes to
        /// SetProcessInformation.
        /// </summary>
        const uint ThrottleExecutionSpeed = 0x1;
        const uint ThrottleIgnoreTimerResolution = 0x4;
        const int ProcessPowerThrottling = 4;
        /// <summary>
        /// The launcher process now running, or null between runs. Cancel reads it from whatever
        /// thread the token's callback runs on.
        /// </summary>
        Process current;
        /// <summary>
        /// RunAsync sets this, and Run and EnsureLauncher read it, so both depend on RunAsync
        /// having stored it first.
        /// </summary>
        CancellationToken token;

        /// <summary>Benchmark state: the label shown and how far along we are (0–100).</summary>
        public event Action<string, int> Progress;

        public static string Dir
        {
            // The per-user folder under local application data where the launcher is unpacked. It
            // lasts between runs, so later runs skip the launcher download.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elnelix", "bench"); }
        }

        /// <summary>
        /// The launcher version is part of the path, so a different LauncherVersion unpacks into
        /// its own folder instead of reusing an older exe.
        /// </summary>
        string Exe { get { return Path.Combine(Dir, "launcher-" + LauncherVersion, "benchmark-launcher-cli.exe"); } }

        /// <summary>Benchmarks the CPU and, if Blender finds a card our benchmark covers (OptiX/HIP/oneAPI), that card too;
        /// <paramref name="gpuHint"/> picks among several. The CPU comes back with the report; the GPU is optional.</summary>
        public async Task<BenchReport> RunAsync(string gpuHint, string nonce, CancellationToken ct)
        {
            // Stored before any step so the launcher download and every Run observe the same
            // cancellation.
            token = ct;
            Report(L.T("Đang tải công cụ đo của Blender…", "Downloading the Blender benchmark tool…"), 2);
            await EnsureLauncher();
            Report(L.T("Đang tải Blender 4.5 (lần đầu khoảng 400 MB)…", "Downloading Blender 4.5 (about 400 MB the first time)…"), 6);
            // The percentages are fixed milestones (2, 6, 22, 30, 65, 100) that mark the step
            // reached, not a measured fraction of the work.
            await Run("blender download " + BlenderVersion);
            Report(L.T("Đang tải 3 cảnh thử (lần đầu khoảng 100 MB)…", "Downloading 3 test scenes (about 100 MB the first time)…"), 22);
            await Run("scenes download --blender-version " + BlenderVersion + " " + string.Join(" ", Scenes));

            var report = new BenchReport { Blender = BlenderVersion, Launcher = LauncherVersion, Nonce = nonce };
            Report(L.T("Đang đo CPU (3 cảnh, khoảng 2–3 phút)…", "Benchmarking the CPU (3 scenes, about 2–3 minutes)…"), 30);
            // The CPU run has no catch around it: a launcher error or an unreadable result ends
            // RunAsync with that exception.
            var cpu = Parse(await Run("benchmark --blender-version " + BlenderVersion + " --device-type CPU --json " + string.Join(" ", Scenes)));
            report.Cpu = Device(cpu, "CPU");
            // Device has already thrown unless every scene had a usable CPU row, so cpu is not
            // empty here. The ?. chains cover rows that lack the launcher, script or Blender
            // sections.
            var first = cpu.FirstOrDefault();
            report.LauncherChecksum = first?.Launcher?.Checksum;
            report.Script = first?.Script?.Text;
            report.ScriptChecksum = first?.Script?.Checksum;
            report.BlenderChecksum = first?.Blender?.Checksum;

            // GPUs Blender reports, each once.
            var gpus = cpu.SelectMany(r => r.System?.Devices ?? new List<Dev>())
                          .Where(d => d.Type != "CPU" && d.Name != null)
                          .GroupBy(d => d.Type + "|" + d.Name).Select(g => g.First()).ToList();
            // Back-end order wins over the hint: with an OPTIX card and a HIP card, OPTIX is
            // chosen even if the hint names the HIP card. Within one back-end, ThenByDescending on
            // a bool puts hint matches (true) first; with no hint or no match, the first listed
            // card is taken.
            var gpu = gpus.Where(d => GpuApis.Contains(d.Type))
                          .OrderBy(d => Array.IndexOf(GpuApis, d.Type))
                          .ThenByDescending(d => gpuHint != null && Similar(d.Name, gpuHint)).FirstOrDefault();
            if (gpu != null)
            {
                Report(L.T("Đang đo card " + gpu.Name + " (" + gpu.Type + ")…", "Benchmarking " + gpu.Name + " (" + gpu.Type + ")…"), 65);
                try
                {
                    var scenes = string.Join(" ", Scenes);
                    string o;
                    // Quotes in the name are backslash-escaped so it stays one argument. If naming
                    // the device fails, the run is retried with only the device type, letting the
                    // launcher choose the card; a cancellation is rethrown instead of retried.
                    try { o = await Run("benchmark --blender-version " + BlenderVersion + " --device-type " + gpu.Type + " --device-name \"" + gpu.Name.Replace("\"", "\\\"") + "\" --json " + scenes); }
                    catch (BenchCancelled) { throw; }
                    catch (Exception) { o = await Run("benchmark --blender-version " + BlenderVersion + " --device-type " + gpu.Type + " --json " + scenes); }
                    // A GPU result that can't be read, or a retry that also fails, leaves
                    // report.Gpu null, and the CPU-only report is still returned.
                    report.Gpu = Device(Parse(o), gpu.Type);
                }
                catch (BenchCancelled) { throw; }
                catch (Exception) { /* no GPU value — we still have the CPU */ }
            }
            Report(L.T("Đo xong", "Done"), 100);
            return report;
        }

        /// <summary>Stops a running benchmark.</summary>
        public void Cancel()
        {
            // The process may exit between the check and the kill, so any error here is ignored.
            // Unless the token is also cancelled, Run treats a process killed this way like any
            // other exit and checks its exit code.
            try { if (current != null && !current.HasExited) KillTree(current.Id); } catch { }
        }

        void Report(string text, int pct) { if (Progress != null) Progress(text, pct); }

        /// <summary>True when two device names look like the same card, allowing for Blender's short names — "NVIDIA GeForce RTX 4070" vs "NVIDIA GeForce RTX 4070 SUPER" or vs "RTX 4070".</summary>
        static bool Similar(string a, string b)
        {
            // F lowercases, keeps only letters and digits, and removes the words nvidia, geforce,
            // amd and radeon. For example, "NVIDIA GeForce RTX 4070" gives "rtx4070" and "RTX 4070
            // SUPER" gives "rtx4070super", which contains it, so the two match.
            string F(string s) { return new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()).Replace("nvidia", "").Replace("geforce", "").Replace("amd", "").Replace("radeon", ""); }
            var x = F(a); var y = F(b);
            // An empty result never matches, so a name made only of the removed words, such as
            // "NVIDIA", matches nothing.
            return x.Length > 0 && y.Length > 0 && (x.Contains(y) || y.Contains(x));
        }

        static BenchDevice Device(List<RunEntry> runs, string type)
        {
            // Only runs on a single whole device: thread-split and multi-GPU rows aren't comparable numbers.
            var mine = runs.Where(r => r.Device?.Type == type && r.Stats?.Spm > 0 && r.Device.Devices?.Count == 1).ToList();
            // A scene with no usable row scores 0. If a scene appears more than once, the first
            // matching row wins.
            double Spm(string scene) { return mine.FirstOrDefault(r => r.Scene?.Text == scene)?.Stats?.Spm ?? 0; }
            var scenes = new BenchScenes { Monster = Spm("monster"), Junkshop = Spm("junkshop"), Classroom = Spm("classroom") };
            // All three scenes are required: one missing score fails the whole device instead of
            // giving a partial Score.
            if (scenes.Monster <= 0 || scenes.Junkshop <= 0 || scenes.Classroom <= 0)
                throw new Exception(L.T("Không đọc được kết quả đo.", "Couldn’t read the benchmark result."));
            // mine is non-empty here because every scene had a row, and the device name comes from
            // the first row's single compute device. Runs keeps only rows with a positive sample
            // count and time, so it can hold fewer entries than there are scenes.
            return new BenchDevice { Name = mine[0].Device.Devices[0].Name, Type = type, Scenes = scenes,
                Threads = type == "CPU" ? mine[0].Device.Threads : null,
                Runs = mine.Where(r => r.Stats?.Samples > 0 && r.Stats?.Seconds > 0).Select(r => new BenchRun
                {
                    Scene = r.Scene?.Text, SceneChecksum = r.Scene?.Checksum,
                    Samples = r.Stats.Samples.Value, Seconds = r.Stats.Seconds.Value, TimeLimit = r.Stats.TimeLimit,
                }).ToList() };
        }

        /// <summary>The launcher prints one JSON array on stdout; other lines (progress spinners etc.) aren't JSON.</summary>
        static List<RunEntry> Parse(string output)
        {
            // The JSON is cut from the first '[' to the last ']', so text printed before and after
            // the array is dropped; "Loading…\n[{…}]\n" yields "[{…}]". A deserialization error is
            // not caught here and goes to the caller.
            int a = output.IndexOf('[');
            int b = output.LastIndexOf(']');
            if (a < 0 || b <= a) throw new Exception(L.T("Không đọc được kết quả đo.", "Couldn’t read the benchmark result."));
            var json = output.Substring(a, b - a + 1);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (List<RunEntry>)new DataContractJsonSerializer(typeof(List<RunEntry>)).ReadObject(ms);
        }

        // ---- the Blender Benchmark tool ----

        async Task EnsureLauncher()
        {
            // The exe's presence is the only check, so once it exists no download happens even if
            // other files beside it are missing.
            if (File.Exists(Exe)) return;
            Directory.CreateDirectory(Dir);
            var zip = Path.Combine(Dir, "launcher.zip");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("elnelix/0.7.0");
                // With ResponseHeadersRead the body streams into the zip file instead of being
                // buffered in memory, and the token can stop the request.
                using (var res = await http.GetAsync(LauncherUrl, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    res.EnsureSuccessStatusCode();
                    using (var f = File.Create(zip)) await res.Content.CopyToAsync(f);
                }
            }
            var outDir = Path.GetDirectoryName(Exe);
            // Leftovers from an earlier extraction are removed first, because ExtractToDirectory
            // throws when a file it would write already exists.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
            ZipFile.ExtractToDirectory(zip, outDir);
            File.Delete(zip);
            // If the archive puts the exe in a subfolder, it is found anywhere under outDir and
            // moved to the expected path. Other files from the archive stay where they were
            // extracted.
            if (!File.Exists(Exe))
            {
                var found = Directory.GetFiles(outDir, "benchmark-launcher-cli.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (found == null) throw new Exception(L.T("Không tìm thấy công cụ đo trong gói tải về.", "The benchmark tool wasn’t found in the download."));
                File.Move(found, Exe);
            }
        }

        Task<string> Run(string args)
        {
            // A token cancelled before the process starts stops it here, because the Register
            // below would only kill a process that is already running. It throws BenchCancelled,
            // as a killed run does, so the callers' broad catches don't take a stop for a failure.
            if (token.IsCancellationRequested) throw new BenchCancelled();
            return Task.Run(() =>
            {
                // The output is captured instead of shown, and the launcher runs in its own
                // folder.
                var psi = new ProcessStartInfo(Exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(Exe),
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                };
                var outp = new StringBuilder(); var err = new StringBuilder();
                using (var p = new Process { StartInfo = psi })
                {
                    // Both streams are read asynchronously so neither pipe fills up and blocks the
                    // launcher. The locks are needed because the handlers run on pool threads.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (outp) outp.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
                    p.Start(); current = p;
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // Holds the process ids already boosted during this call, so each is set once
                    // and Blender processes that start later are picked up on later polls.
                    var boosted = new HashSet<int>();
                    // The registration kills the tree when the token fires and is disposed once
                    // the process has exited. Meanwhile the loop wakes every 500 ms to boost new
                    // processes.
                    using (token.Register(() => Cancel()))
                        while (!p.WaitForExit(500)) Boost(p.Id, boosted);
                    // WaitForExit without a timeout also waits until the redirected output has
                    // been fully read, so outp is complete before it is returned.
                    p.WaitForExit(); current = null;
                    // Checked before the exit code, so a stopped run reports BenchCancelled rather
                    // than the error from a killed process's exit code.
                    if (token.IsCancellationRequested) throw new BenchCancelled();
                    if (p.ExitCode != 0)
                    {
                        // Keeps the last two non-empty stderr lines in their order; for example,
                        // "a\nb\n\nc\n" gives "b c".
                        var tail = string.Join(" ", err.ToString().Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).Reverse().Take(2).Reverse());
                        throw new Exception(L.T("Công cụ đo báo lỗi", "The benchmark tool failed") + " (" + p.ExitCode + ")" + (tail.Length > 0 ? ": " + tail : "."));
                    }
                    return outp.ToString();
                }
            });
        }

        // ---- keep the computer working on it ----
        // Left alone, Windows may limit the power of these processes and slow the benchmark down.
        // EcoQoS (Efficiency mode) is a per-process setting, so it is switched off for the launcher and for
        // Blender itself.

        /// <summary>Re-applied every poll: Blender's worker processes come and go over a run.</summary>
        static void Boost(int launcherPid, HashSet<int> done)
        {
            // Processes are matched by the name "blender", so any Blender process on the machine
            // is included, not only the launcher's children.
            var procs = new List<Process>();
            try { procs.Add(Process.GetProcessById(launcherPid)); } catch { }
            try { procs.AddRange(Process.GetProcessesByName("blender")); } catch { }
            foreach (var p in procs)
                try
                {
                    // An id already in done is skipped. An exception, for example from opening a
                    // process's handle, leaves the id out of done, so it is tried again on the
                    // next poll; finally disposes each process in every case.
                    if (done.Contains(p.Id) || p.HasExited) continue;
                    // Setting both bits in ControlMask while leaving StateMask 0 tells Windows to
                    // take control of those two throttles and keep them off for the process.
                    var state = new PowerThrottlingState
                        { Version = 1, ControlMask = ThrottleExecutionSpeed | ThrottleIgnoreTimerResolution, StateMask = 0 };
                    // The return value is ignored, so the id is recorded as done whether or not
                    // the call took effect.
                    SetProcessInformation(p.Handle, ProcessPowerThrottling, ref state, Marshal.SizeOf(state));
                    done.Add(p.Id);
                }
                catch { }
                finally { p.Dispose(); }
        }

        /// <summary>Stopping only the launcher would leave its Blender downloads running in the background.</summary>
        static void KillTree(int pid)
        {
            try
            {
                // /T includes the whole child tree and /F forces termination. The wait is capped
                // at 5 seconds so Cancel can't hang, and a failure to start taskkill is ignored.
                var psi = new ProcessStartInfo("taskkill", "/PID " + pid + " /T /F") { CreateNoWindow = true, UseShellExecute = false };
                using (var p = Process.Start(psi)) p.WaitForExit(5000);
            }
            catch { }
        }

        /// <summary>
        /// Sequential layout keeps the three 32-bit fields in the order the native call reads them,
        /// and Marshal.SizeOf passes their combined size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PowerThrottlingState { public uint Version; public uint ControlMask; public uint StateMask; }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetProcessInformation(IntPtr process, int infoClass, ref PowerThrottlingState info, int size);
    }
}
