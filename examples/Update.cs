// update [SAVED]: the update reminder and the update download. Shows the reminder
// as the host asks for it (DevCtl.CheckForUpdatePlugIn, through UpdReleaseManager); answered Yes, the update form downloads the archive from
// the URL the run sets as hidden string 692, extracts it into a new folder in the temp directory, starts the
// installer it holds and raises UpdateForm.OnMachCloseRequest, printed here. SAVED is the reminder
// time an earlier call returned for saving (seconds since 1970), 0 when none.
using System;
using System.Windows.Forms;
using ZennoRix.Tools;

namespace Examples
{
    public class Update : IExample
    {
        public int Run(string[] args)
        {
            int saved = args.Length > 0 ? int.Parse(args[0]) : 0;
            bool closeRequest = false;
            UpdateForm.OnMachCloseRequest += (s, e) => { closeRequest = true; Console.WriteLine("close request: the update's installer has started"); };
            var manager = new UpdReleaseManager(typeof(Update).Assembly);
            var devCtl = new DalroRa.DevCtl("1.0", typeof(Update).Assembly) { MachUpdate = manager };
            manager.GetUpdForm.FormClosed += (s, e) => Application.ExitThread();
            Console.WriteLine("reminder time to save: " + devCtl.CheckForUpdatePlugIn(DateTime.Now, saved));
            bool shown = manager.GetUpdForm.Visible;
            if (shown)
                Application.Run();
            return shown && !closeRequest ? 1 : 0;
        }
    }
}
