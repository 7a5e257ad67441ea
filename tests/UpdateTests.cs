using System;
using System.Globalization;
using Xunit;
using ZennoRix.Tools;

namespace Tests
{
    // The update reminder's rules on the paths that end before its dialog (the dialog itself, and a
    // saved time too far ahead, which makes it due at once, are left to the example verb `update`).
    public class UpdateTests
    {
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
    }
}
