using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the process environment (MACHINE_INI, PATH, XDG_DATA_HOME) and one UI thread's
// worth of WinForms state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneLix.Tests
{
    static class Repo
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>The stand-ins of stubs/bin (nvidia-smi, taskkill) first on PATH, as the README's start has them.</summary>
        public static void StubsOnPath()
        {
            var bin = Path.Combine(Root, "stubs", "bin");
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The jalrarix server stand-in on a free loopback port, for one test.</summary>
    sealed class Server : IDisposable
    {
        readonly Process process;
        public readonly string Url;

        public Server()
        {
            int port = Repo.FreePort();
            Url = "http://127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("python3", Path.Combine(Repo.Root, "stubs", "server", "server.py") + " " + port)
                { UseShellExecute = false, RedirectStandardOutput = true });
            // It prints one line once it listens.
            process.StandardOutput.ReadLine();
        }

        public void Dispose() { process.Kill(); process.Dispose(); }
    }

    static class Ui
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() => { foreach (var test in work.GetConsumingEnumerable()) test(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>WinForms under Mono posts every await's continuation to the first thread that used it,
        /// so each test that opens a window runs on that one thread.</summary>
        public static void Run(Action test)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() => { try { test(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs the form's message loop until the condition holds; async handlers and timers go on meanwhile.</summary>
        public static void Until(Func<bool> done, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        public static T Find<T>(Control form, string text) where T : Control
        {
            return All(form).OfType<T>().First(c => c.Text == text);
        }
    }
}
