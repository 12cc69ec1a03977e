/*
 * Sends session change lines and calls the minute tick directly, then checks daemon's counters and
 * session ID, the timer, the cfg, the Application log, and what Shown captures from standard
 * output. The last test calls the Process2user owner lookups on a process run as daemon and on
 * process 1.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LogonTimerService.Tests
{
    public class SessionTests : ServiceTest
    {
        [Fact]
        public void LogonFindsTheSessionOwnerAndStartsCounting()
        {
            StartCounting("daemon:120:60:15:10:0:0:Supervised User\n");

            MyUser daemon = User("daemon");
            Assert.Equal(0, daemon.sessionID);
            Assert.True(daemon.ifCountUsage);
            // Start credited 5 minutes of recess, and the logon clears it.
            Assert.Equal(0, daemon.RecessTime);
            Assert.True(TimerRunning);
        }

        /// <summary>
        /// Daily usage 120 at the 120 limit gives reason 7; session usage 60 at the 60 limit gives
        /// reason 8.
        /// </summary>
        [Theory]
        [InlineData("daemon:120:60:15:120:0:0:Supervised User\n", "Reason code: 7")]
        [InlineData("daemon:120:60:15:10:60:0:Supervised User\n", "Reason code: 8")]
        public void LogonPastALimitIsRefusedAndLocked(string userLine, string reason)
        {
            RunAsDaemon();
            Start(userLine, 5);

            // Shown points descriptor 1 at a temp file while the control line runs, so writes from
            // native code are captured too.
            string shown = Shown(() => Control("session SessionLogon 0"));

            Assert.False(User("daemon").ifCountUsage);
            Assert.Contains("session 0: Warning: Your session is now being locked. " + reason, shown);
            Assert.Contains("session 0: disconnected", shown);
        }

        [Fact]
        public void LockStopsCountingAndLogoffForgetsTheSession()
        {
            StartCounting("daemon:120:60:15:10:0:0:Supervised User\n");

            Control("session SessionLock 0");
            Assert.False(User("daemon").ifCountUsage);
            // Locking keeps the session ID; only logoff sets it back to -1.
            Assert.Equal(0, User("daemon").sessionID);

            Control("session SessionUnlock 0");
            Assert.True(User("daemon").ifCountUsage);
            Control("session SessionLogoff 0");
            Assert.False(User("daemon").ifCountUsage);
            Assert.Equal(-1, User("daemon").sessionID);
        }

        [Fact]
        public void AnOwnerNotSupervisedOrNotFoundIsIgnoredAndTheTimerRuns()
        {
            RunAsDaemon();
            Start("alice:120:60:15:10:0:0:Supervised User\n", 5);

            Control("session SessionLogon 0");
            Assert.Contains("daemon is not in supervised list", Log);
            Assert.True(TimerRunning);

            // No owner is found for session 7, so alice keeps session ID -1.
            Control("session SessionLogon 7");
            Assert.True(TimerRunning);
            Assert.Equal(-1, User("alice").sessionID);
        }

        /// <summary>
        /// The session limit is 42 and the daily limit 120, and each row is checked after the tick
        /// adds one to both. Session 41 of 42 warns, daily 118 warns of 2 minutes left, session 42
        /// gives reason 6, and daily 120 gives reason 7.
        /// </summary>
        [Theory]
        [InlineData(40, 100, "take a break?")]
        [InlineData(40, 117, "will be locked in 2 minutes.")]
        [InlineData(41, 100, "Reason code: 6")]
        [InlineData(40, 119, "Reason code: 7")]
        public void MinuteTickCountsWarnsAndLocks(int sessionTime, int dailyUsage, string message)
        {
            StartCounting("daemon:120:42:15:" + dailyUsage + ":" + sessionTime + ":0:Supervised User\n");

            string shown = Shown(Tick);

            Assert.Equal(sessionTime + 1, User("daemon").sessionTime);
            Assert.Equal(dailyUsage + 1, User("daemon").dailyUsage);
            Assert.Contains(message, shown);
        }

        [Fact]
        public void MinuteTickCountsRecessAndResetsTheSessionAfterEnough()
        {
            // With no logon nobody is counted, so each tick adds recess instead. The 13 minutes
            // credited at start become 14, then 15 reaches minRecessTime and the session time
            // resets.
            Start("daemon:120:60:15:10:30:0:Supervised User\n", 13);

            Tick();
            Assert.Equal(14, User("daemon").RecessTime);
            Assert.Equal(30, User("daemon").sessionTime);
            Tick();
            Assert.Equal(0, User("daemon").sessionTime);
        }

        [Fact]
        public void EveryFifthTickWritesTheCfg()
        {
            Start("daemon:120:60:15:10:30:0:Supervised User\n", 5);

            // Four ticks leave the cfg as written. The fifth saves recess 10, which is the 5
            // minutes credited at start plus 5 ticks.
            for (int i = 0; i < 4; i++)
                Tick();
            Assert.Contains("daemon:120:60:15:10:30:0:", File.ReadAllText(Cfg));
            Tick();
            Assert.Contains("daemon:120:60:15:10:30:10:", File.ReadAllText(Cfg));
        }

        [Fact]
        public void OwnerLookupGivesTheSidAndNameOfAProcessOwner()
        {
            Process daemon = RunAsDaemon();
            string sid;

            Assert.True(Process2user.PID_2_SID(daemon.Id, out sid));
            Assert.Equal("S-1-22-1-1", sid);
            Assert.EndsWith(@"\daemon", Process2user.processHandle_2_OwnerName(daemon.Handle));
            // Process 1 reads as owned by SYSTEM, and an unknown SID makes SID_2_Name throw.
            Assert.Equal(@"NT AUTHORITY\SYSTEM", Process2user.processHandle_2_OwnerName(Process.GetProcessById(1).Handle));
            Assert.Throws<Win32Exception>(() => { int use; Process2user.SID_2_Name("S-1-22-1-4000000", out use); });
        }
    }
}
