using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;


namespace ZennoRix.Tools
{
    /// <summary>
    /// Localize ComponentResourceManager
    /// </summary>
    public class CustomComponentRM : System.ComponentModel.ComponentResourceManager
    {
        private System.Reflection.Assembly MyMainAssembly, MyLangAssembly;
        private Type MyResourceType;

        /// <summary>
        /// Looks resources up in the calling assembly first and in the language assembly when the
        /// calling one does not hold them.
        /// </summary>
        public CustomComponentRM(Assembly main_ass, Assembly lang_ass, Type res_type) : base(res_type)
        {
            MyMainAssembly = main_ass;
            MyLangAssembly = lang_ass;
            MyResourceType = res_type;
            MainAssembly = MyMainAssembly;
            GetStr();
        }

        /// <summary>
        /// Reads the form name resource and falls back to the language assembly if that fails.
        /// </summary>
        private void GetStr()
        {
            try
            {
                GetString("$this.Name");
            }
            catch
            {
                // When the form name cannot be read from the main assembly, later lookups switch
                // to the language assembly.
                MainAssembly = MyLangAssembly;
            }
        }
    }

    /// <summary>
    /// Class UpdReleaseManager.
    /// Implements logic of how shall the release dialog be shown.
    /// This class allows to ask for permission from the user when needed.
    /// If "remind later" choice is made then it shows no release for the next 3 days.
    /// Otherwise it will show it immediately after calling the method UpdReleaseNeeded();
    /// </summary>
    /// 
    public class UpdReleaseManager
    {
        private DateTime UpdReleaseDt, nextReleaseDt;
        private TimeSpan StopUpdTs;
        private int restart_no_releaseCheck_time;
        private UpdateForm uform;
        /// <summary>
        /// Gets the update form.
        /// </summary>
        /// 
        public UpdateForm GetUpdForm { get { return uform; } }

        /// <summary>
        /// Class constructor with passing of the calling assembly.
        /// </summary>
        /// 
        public UpdReleaseManager(Assembly calling_ass)
        {
            UpdReleaseDt = new DateTime(2017, 1, 12);
            StopUpdTs = new TimeSpan(3, 0, 0, 0); // 3 days
            restart_no_releaseCheck_time = 606224633;
            uform = new UpdateForm(calling_ass);
        }

        /// <summary>
        /// Whether the release is needed or not. The Rules are that release shall not be shown too frequently.
        /// If says no do not disturb today it does not show release on the next 3 days.
        /// </summary>
        /// <param name="a_currDT">
        /// The current time.
        /// </param>
        /// <param name="remTime">
        /// Saved remaining time at the point of last release show
        /// </param>
        /// <returns>
        /// The release time to be saved, in seconds since 1970-01-01
        /// </returns>
        /// 
        public int UpdReleaseNeeded(DateTime a_currDT, int remTime)
        {
            // A saved value equal to this sentinel is passed back unchanged, so no reminder is
            // shown and the sentinel stays stored for the next call.
            if (remTime == restart_no_releaseCheck_time)
            {
                return remTime; // this will prevent opening releaseDialog right after the program start
            }

            if (a_currDT >= UpdReleaseDt)
            {
                if (remTime <= 0)
                {
                    nextReleaseDt = a_currDT;
                }
                else
                {
                    // Saving exact release show time to be able to compute (the date and time of the last release + 3 days) for
                    // the case of "Do not disturb" button is pressed in release window
                    nextReleaseDt = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(remTime);
                    // A saved time more than three days beyond the present cannot come from a
                    // postponement, so it is discarded and the reminder becomes due at once.
                    if (nextReleaseDt > (DateTime.Now.Add(StopUpdTs)))
                    {
                        nextReleaseDt = a_currDT;
                    }
                }

                if (a_currDT >= nextReleaseDt)
                {
                    if (MessageBox.Show(uform.GetRM.GetString("rep_str", Thread.CurrentThread.CurrentCulture),
                                        uform.GetRM.GetString("upd_str", Thread.CurrentThread.CurrentCulture),
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        // Declining postpones by three days counted from the due time, not from
                        // now; the caller is expected to save this value and pass it back later.
                        return ToUnixSeconds(nextReleaseDt.Add(StopUpdTs));
                    }
                    Show_ReleaseFrm_Helper(uform);
                }
            }
            // Before the release date nextReleaseDt is not set on this call, so the value returned
            // is whatever an earlier call left, or DateTime.MinValue on the first call.
            return ToUnixSeconds(nextReleaseDt);
        }
      
      
        private void Show_ReleaseFrm_Helper(UpdateForm f)
        {
            f.Show();
        }

        private int ToUnixSeconds(DateTime dt)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Casting to int holds times only up to 2038; DateTime.MinValue gives a negative count
            // of seconds that does not fit in int.
            return (int)Math.Floor((dt - epoch).TotalSeconds);
        }
    }
}
