/*
 * Runs socat with two raw, non-echoing ptys linked as A and B inside a new temp folder, so the two
 * ends behave like a serial cable; Dispose kills socat and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests.Support
{
    /// <summary>A socat pty pair, a serial cable: ends A and B in a folder of their own.</summary>
    public sealed class PtyPair : IDisposable
    {
        public readonly string A, B;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pty" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;

        public PtyPair()
        {
            Directory.CreateDirectory(dir);
            A = Path.Combine(dir, "A");
            B = Path.Combine(dir, "B");
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + A + " pty,raw,echo=0,link=" + B);
            // socat creates the links only after it starts, so this polls for both for up to 50 ×
            // 100 ms = 5 s.
            for (int i = 0; i < 50 && !(File.Exists(A) && File.Exists(B)); i++) Thread.Sleep(100);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
