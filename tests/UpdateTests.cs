using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Tests.Support;
using Xunit;
using ZennoRix.Tools;

namespace Tests
{
    // The update reminder's rules on the paths that end before its dialog (the dialog itself, and a
    // saved time too far ahead, which makes it due at once, are left to the example verb `update`).
    public class UpdateTests
    {
        /// <summary>
        /// Mono posts every form's completions to the thread that made the process's first control:
        /// this one posts the download's events to the form's own thread, as .NET does.
        /// </summary>
        private class FormContext : SynchronizationContext
        {
            public Control Form;
            public override void Post(SendOrPostCallback d, object state) { Form.BeginInvoke(d, state); }
        }

        private static int Unix(DateTime t) { return (int)(t - new DateTime(1970, 1, 1)).TotalSeconds; }

        [Fact]
        public void ReminderTextsComeFromToolsWhenTheCallingAssemblyLacksThem()
        {
            var rm = new UpdReleaseManager(typeof(UpdateTests).Assembly).GetUpdForm.GetRM;
            Assert.Contains("new version", rm.GetString("rep_str", CultureInfo.CurrentCulture));
            Assert.Equal("Update available", rm.GetString("upd_str", CultureInfo.CurrentCulture));
        }

        [Fact]
        public void NoReminderForTheSentinelAPendingPostponementOrBeforeTheReleaseDate()
        {
            var m = new UpdReleaseManager(typeof(UpdateTests).Assembly);
            Assert.True(m.UpdReleaseNeeded(new DateTime(2016, 6, 1), 0) <= 0); // nothing saved yet
            Assert.Equal(606224633, m.UpdReleaseNeeded(DateTime.Now, 606224633));
            // A postponement just made (three days ahead) still holds and is passed back.
            int postponed = Unix(DateTime.Now.AddDays(3).AddMinutes(-1));
            Assert.Equal(postponed, m.UpdReleaseNeeded(DateTime.Now, postponed));
            // Before the release date the time the earlier call left comes back.
            Assert.Equal(postponed, m.UpdReleaseNeeded(new DateTime(2016, 6, 1), 0));
        }

        [Fact]
        public void DownloadStartsTheArchivesInstallerFromAFolderOfItsOwnAndClosesQuietly()
        {
            string installer = Path.Combine(StandIn.Root, "stubs/UpdateInstaller/bin/Debug/net48/UpdateInstaller.exe");
            string name = "UpdateTest" + Guid.NewGuid().ToString("N"), tmp = Path.GetTempPath();
            File.Copy(installer, tmp + name + "-planted.exe");     // matches the pattern in the shared temp folder
            var zip = new MemoryStream();
            using (var z = new Ionic.Zip.ZipFile()) { z.AddFile(installer, "").FileName = name + ".exe"; z.Save(zip); }
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            server.BeginGetContext(r => { var c = server.EndGetContext(r); c.Response.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length); c.Response.Close(); }, null);
            string[] hidden = { "692", url + "update.zip", "802", name + ".zip", "956", name + "*.exe", "984", ".exe" };
            for (int i = 0; i < hidden.Length; i += 2)
                Environment.SetEnvironmentVariable("HIDDEN_STRING_" + hidden[i], hidden[i + 1]);
            bool closeRequest = false;
            EventHandler raised = (s, e) => closeRequest = true;
            UpdateForm.OnMachCloseRequest += raised;
            try
            {
                // Closed by itself after the download: no cancel message box holds the thread.
                var ui = new Thread(() =>
                {
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    var form = new UpdateForm(typeof(UpdateTests).Assembly);
                    SynchronizationContext.SetSynchronizationContext(new FormContext { Form = form });
                    Application.Run(form);
                }) { IsBackground = true };
                ui.Start();
                Assert.True(ui.Join(30000));
                Assert.True(closeRequest);
                string mark = ThcTests.Until(() => Directory.GetDirectories(tmp).Select(d => Path.Combine(d, "update-installed.txt"))
                    .FirstOrDefault(f => File.Exists(f) && File.ReadAllText(f).Contains(name + ".exe")), 10000);
                Assert.NotNull(mark);
                Directory.Delete(Path.GetDirectoryName(mark), true);
            }
            finally
            {
                UpdateForm.OnMachCloseRequest -= raised;
                WindowsFormsSynchronizationContext.AutoInstall = true;
                for (int i = 0; i < hidden.Length; i += 2)
                    Environment.SetEnvironmentVariable("HIDDEN_STRING_" + hidden[i], null);
                server.Close();
                File.Delete(tmp + name + "-planted.exe");
                File.Delete(tmp + name + ".zip");
            }
        }
    }
}
