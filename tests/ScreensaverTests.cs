/*
 * Sends audit lines through Scm.Control, which writes them to the Security log under AuditSource,
 * then checks how the service reacts to screensaver start and dismissal entries. Each test first
 * logs daemon on to session 0 so daemon is being counted, then waits for the service's Application
 * log messages and reads daemon's counting state.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace LogonTimerService.Tests
{
    public class ScreensaverTests : ServiceTest
    {
        const string Desktop = @"HKEY_USERS\S-1-22-1-1\Control Panel\Desktop";
        /// <summary>
        /// WaitForLog polls for about ten seconds and returns the log whether or not the text
        /// appeared, so a missed reaction fails at the Assert.Contains after it.
        /// </summary>
        const string Exiting = "Screensaver Exiting Status";
        const string Daemon = "daemon:120:60:15:10:0:0:Supervised User\n";

        [Fact]
        public void ScreensaverStartPausesCounting()
        {
            StartCounting(Daemon);

            // The words after audit are the event ID, the account name and the Security ID that
            // goes into the entry's message.
            Control("audit 4802 daemon S-1-22-1-1");

            Assert.Contains("User daemon timer paused", WaitForLog(Exiting));
            Assert.False(User("daemon").ifCountUsage);
        }

        [Theory]
        [InlineData("0", true)]
        [InlineData("1", false)]
        public void ScreensaverDismissedAuthorizesOnlyWithoutPassword(string isSecure, bool counting)
        {
            StartCounting(Daemon);
            User("daemon").ifCountUsage = false;
            User("daemon").RecessTime = 3;
            Registry.SetValue(Desktop, "ScreenSaverIsSecure", isSecure);

            Control("audit 4803 daemon S-1-22-1-1");

            Assert.Contains("ScreenSaverIsSecure:" + isSecure, WaitForLog(Exiting));
            Assert.Equal(counting, User("daemon").ifCountUsage);
            // With ScreenSaverIsSecure 0, counting resumes and RecessTime drops from 3 to 0; with
            // 1, both stay as set above.
            Assert.Equal(counting ? 0 : 3, User("daemon").RecessTime);
        }

        [Fact]
        public void AnEntryWithNoKnownAccountIsLogged()
        {
            StartCounting(Daemon);

            Control("audit 4802 alice S-1-22-1-1000");
            Assert.Contains("User not in supervised list", WaitForLog(Exiting));
            // This entry has only a Security ID line and no Account Name, so no user name can be
            // read from it.
            EventLog.WriteEntry(ServiceControlManager.Scm.AuditSource, "Subject:\r\n\tSecurity ID:\t\tS-1-5-18",
                EventLogEntryType.SuccessAudit, 4802);
            Assert.Contains("A valid user name cannot be found in screensaver event!", WaitForLog("A valid user name"));

            Assert.True(User("daemon").ifCountUsage);
        }
    }
}
