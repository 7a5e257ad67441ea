/*
 * Starts the DeviceStandIn program under mono through /bin/sh, and a background thread collects
 * its output lines. The constructor waits for a ready line. Tests then poll the collected lines
 * with WaitFor, which wakes whenever a line is added, and Dispose ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests.Support
{
    /// <summary>
    /// A device stand-in process (stubs/DeviceStandIn). With network true it runs in the devices'
    /// network namespace that stubs/netns-run.sh made (CNC_DEV_NS). Its output lines are kept.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public static readonly string Root = FindRoot();
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public StandIn(bool network, params string[] args)
        {
            string exe = Path.Combine(Root, "stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe");
            string cmd = "mono " + Quote(exe) + " " + string.Join(" ", args.Select(Quote));
            string ns = Environment.GetEnvironmentVariable("CNC_DEV_NS");
            if (network)
            {
                if (string.IsNullOrEmpty(ns))
                    throw new InvalidOperationException("run the tests through stubs/netns-run.sh");
                cmd = "ip netns exec " + ns + " " + cmd;
            }
            // exec makes the shell replace itself with the command, so the Process handle and Kill
            // reach the program rather than the shell.
            var psi = new ProcessStartInfo("/bin/sh", "-c " + Quote("exec " + cmd))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            process = Process.Start(psi);
            new Thread(() =>
            {
                string l;
                // Each line is added under the lock, and PulseAll wakes any WaitFor blocked on the
                // list; ReadLine returns null once the output closes, which ends the thread.
                while ((l = process.StandardOutput.ReadLine()) != null)
                    lock (lines) { lines.Add(l); Monitor.PulseAll(lines); }
            }) { IsBackground = true }.Start();
            WaitFor(l => l == "ready", 20000);
        }

        public string[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        /// <summary>The first output line that matches, waiting up to timeoutMs; null if none.</summary>
        public string WaitFor(Func<string, bool> match, int timeoutMs = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (lines)
            {
                while (true)
                {
                    // The whole list is searched on every pass, so a line printed before the call
                    // still matches.
                    string found = lines.FirstOrDefault(match);
                    if (found != null) return found;
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    // Once the process has exited no more lines can come, so the wait ends early.
                    if (left <= 0 || process.HasExited && !lines.Any(match)) return null;
                    // Waiting at most 200 ms makes the loop recheck the deadline and the exit even
                    // when no line arrives.
                    Monitor.Wait(lines, Math.Min(left, 200));
                }
            }
        }

        public void Dispose()
        {
            // Closing its input lets the process end on its own; if it is still running after 3 s
            // it is killed.
            try { process.StandardInput.Close(); } catch { }
            if (!process.WaitForExit(3000))
                try { process.Kill(); } catch { }
        }

        public static string Quote(string s)
        {
            // Wraps s in single quotes for sh and turns each ' into '\'', so a'b becomes 'a'\''b'.
            return "'" + s.Replace("'", "'\\''") + "'";
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs up from the build output until a folder holds CncSuite.slnx, and returns null
            // if none does.
            while (dir != null && !File.Exists(Path.Combine(dir, "CncSuite.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
