/*
 * Runs Bench end to end with a launcher placed where Bench looks. The tests check the scores it
 * reports, that launcher output without JSON is refused, and that cancelling stops a running
 * launcher within a few seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ElneLix.Tests
{
    public class BenchTests
    {
        /// <summary>A fresh XDG_DATA_HOME with this launcher where Bench looks, so it downloads nothing.</summary>
        static void Install(string launcher)
        {
            // A new GUID directory on each call keeps a launcher from an earlier test out of the
            // way.
            var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            var exe = Path.Combine(Bench.Dir, "launcher-3.3.0", "benchmark-launcher-cli.exe");
            // Checks that Bench.Dir follows XDG_DATA_HOME, so the copy lands only under the new
            // directory.
            Assert.StartsWith(home, exe);
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(launcher, exe);
        }

        static string StandIn { get { return Path.Combine(Repo.Root, "stubs", "launcher", "benchmark-launcher-cli.exe"); } }

        [Fact]
        public async Task BenchmarkScoresTheCpuAndTheBestCard()
        {
            Install(StandIn);
            // OPTIX comes before HIP whatever the order Blender lists them in; among the OPTIX cards the hint picks.
            Environment.SetEnvironmentVariable("BENCH_GPUS", "HIP:AMD Radeon RX 7800 XT;OPTIX:NVIDIA GeForce RTX 4070;OPTIX:NVIDIA GeForce RTX 3060");
            var report = await new Bench().RunAsync("NVIDIA GeForce RTX 3060", "nonce-1", CancellationToken.None);

            Assert.Equal("nonce-1", report.Nonce);
            Assert.Equal(3, report.Cpu.Runs.Count);
            // The CPU score is the sum over the runs of samples per minute: a run of 30 samples in
            // 45 s adds 40.
            Assert.Equal(report.Cpu.Runs.Sum(r => r.Samples / r.Seconds * 60), report.Cpu.Score, 6);
            Assert.Equal(Environment.ProcessorCount, report.Cpu.Threads);
            Assert.Equal("OPTIX", report.Gpu.Type);
            Assert.Equal("NVIDIA GeForce RTX 3060", report.Gpu.Name);
        }

        [Fact]
        public async Task ALauncherWithoutJsonIsNotReadAsAResult()
        {
            var script = Path.GetTempFileName();
            File.WriteAllText(script, "#!/bin/sh\necho 'Rendering... done'\n");
            // The script needs the execute bit to be started as a launcher.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            Install(script);
            var e = await Assert.ThrowsAsync<Exception>(() => new Bench().RunAsync(null, null, CancellationToken.None));
            Assert.Equal("Couldn’t read the benchmark result.", e.Message);
        }

        [Fact]
        public async Task StopEndsTheRunningLauncher()
        {
            Install(StandIn);
            Repo.StubsOnPath();
            // Removes BENCH_GPUS, so a list set by another test doesn't carry over.
            Environment.SetEnvironmentVariable("BENCH_GPUS", null);
            var bench = new Bench();
            var cts = new CancellationTokenSource();
            // 30% starts the CPU benchmark, a launcher run of some seconds, which Stop cuts short.
            bench.Progress += (text, pct) => { if (pct == 30) cts.CancelAfter(500); };
            var started = DateTime.Now;
            await Assert.ThrowsAsync<BenchCancelled>(() => bench.RunAsync(null, null, cts.Token));
            // The 2.5 s bound includes the 500 ms delay, so the launcher must end soon after
            // cancellation.
            Assert.InRange((DateTime.Now - started).TotalSeconds, 0, 2.5);
        }
    }
}
