using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Scanner and Api keep static state (caches, GameNeedsAdmin, the panel address)
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiriTec.Tests
{
    static class Helpers
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "miritec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts a copy of sleep named <paramref name="name"/> from <paramref name="dir"/>, optionally with a library preloaded.</summary>
        public static Process StartAs(string dir, string name, string preload)
        {
            string exe = Path.Combine(dir, name);
            File.Copy("/bin/sleep", exe);
            ProcessStartInfo si = new ProcessStartInfo(exe, "60") { UseShellExecute = false, WorkingDirectory = dir };
            if (preload != null) si.EnvironmentVariables["LD_PRELOAD"] = preload;
            Process p = Process.Start(si);
            Thread.Sleep(300);
            return p;
        }

        /// <summary>Scans while a process named <paramref name="name"/> runs: it must be reported as cheat by name.</summary>
        public static void AssertScanFlags(Blacklist b, string name)
        {
            Process p = StartAs(TempDir(), name, null);
            try
            {
                ScanResult r = Scanner.Scan(b);
                Assert.Equal(ScanStatus.Cheat, r.Status);
                Assert.Contains(name, r.Reason);
            }
            finally { Stop(p); }
        }

        public static void Stop(Process p)
        {
            try { p.Kill(); p.WaitForExit(); } catch { }
            p.Dispose();
        }

        /// <summary>Starts stubs/panel.py on a free port; returns it and sets <paramref name="url"/> to its address.</summary>
        public static Process StartPanel(int protocol, out string url)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/panel.py");
            Process p = Process.Start(new ProcessStartInfo("python3", stub + " " + port + " " + protocol) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            url = "http://127.0.0.1:" + port + "/ac";
            return p;
        }
    }
}
