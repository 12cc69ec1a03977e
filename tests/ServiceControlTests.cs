/*
 * Starts the service from a written cfg and LastSystemOff.txt, then sends it stop, shutdown,
 * pause, continue, custom command and power lines. After each one it checks the users' counters,
 * the minute timer, the rewritten cfg and LastSystemOff.txt, and the Application log.
 */
using System.IO;
using Xunit;

namespace LogonTimerService.Tests
{
    public class ServiceControlTests : ServiceTest
    {
        const string Daemon = "daemon:120:60:15:7:30:0:Supervised User\n";

        /// <summary>
        /// Minutes off are added to the saved recess, and once the sum reaches minRecessTime 15 the
        /// session time resets. So 0+20 and 12+5=17 both give 0, while 0+5 leaves it at 30.
        /// </summary>
        [Theory]
        [InlineData(0, 20, 0)]
        [InlineData(0, 5, 30)]
        [InlineData(12, 5, 0)]
        public void StartCreditsMinutesSinceLastSystemOffAsRecess(int savedRecess, int minutesOff, int sessionTime)
        {
            Start("daemon:120:60:15:7:30:" + savedRecess + ":Supervised User\n", minutesOff);

            MyUser daemon = User("daemon");
            Assert.Equal(savedRecess + minutesOff, daemon.RecessTime);
            Assert.Equal(sessionTime, daemon.sessionTime);
            Assert.Equal(7, daemon.dailyUsage);
            Assert.True(TimerRunning);
        }

        [Fact]
        public void StartWithNoValidUserLineStops()
        {
            Start("daemon:120:sixty:15:0:0:0:Supervised User\n", 5);

            Assert.Contains("Invalid line(s) found in userlist file! Line #: 3", Log);
            Assert.Contains("Failed to initialize supervised user list", Log);
            Assert.Contains("Stopping service...", Log);
            Assert.False(TimerRunning);
        }

        [Theory]
        [InlineData("stop", false)]
        [InlineData("shutdown", true)]
        public void StopAndShutdownWriteTheCfg(string line, bool writesLastSystemOff)
        {
            Start(Daemon, 5);
            // Deleting the file shows whether the control line itself writes it back; only
            // shutdown does.
            File.Delete(LastOff);
            User("daemon").dailyUsage = 42;

            Control(line);

            // The recess of 5 is the five minutes off credited at start, and 42 is the usage set
            // above.
            Assert.Contains("daemon:120:60:15:42:30:5:Supervised User", File.ReadAllText(Cfg));
            Assert.Equal(writesLastSystemOff, File.Exists(LastOff));
        }

        [Fact]
        public void PauseAndContinueStopAndRestartTheMinuteTimer()
        {
            Start(Daemon, 5);

            Control("pause");
            Assert.False(TimerRunning);
            Control("continue");
            Assert.True(TimerRunning);
        }

        [Theory]
        [InlineData("Daemon", 200, "user time changed to 200")]
        [InlineData("nobody", 120, "Failed to set new daily usage limit")]
        public void CustomCommand129SetsTheDailyLimitOfTheNamedUser(string id, int limit, string logged)
        {
            Start(Daemon, 5);
            // A file in the shared temp folder, which any user may write, is not read.
            File.WriteAllText(@"c:\windows\temp\targetuser.txt", "daemon\n300\n");
            Control("control 129");
            File.Delete(@"c:\windows\temp\targetuser.txt");
            Assert.Equal(120, User("daemon").actualDailyUsageLimit);

            // The first line names the user and the second gives the new limit. The Daemon row
            // shows that the name matches regardless of case; an unknown name leaves the limit at
            // 120.
            File.WriteAllText(Dir + "targetuser.txt", id + "\n200\n");
            Control("control 129");
            File.Delete(Dir + "targetuser.txt");

            Assert.Equal(limit, User("daemon").actualDailyUsageLimit);
            Assert.Contains(logged, Log);
        }

        [Fact]
        public void PowerResumeCreditsTheMinutesOffAsRecess()
        {
            Start(Daemon, 5);

            Control("power Suspend");
            Assert.False(TimerRunning);
            // Resume credits these 30 minutes on top of the 5 from start, giving 35. That passes
            // minRecessTime, so the session time resets.
            WriteLastSystemOff(30);
            Control("power ResumeSuspend");

            Assert.Equal(35, User("daemon").RecessTime);
            Assert.Equal(0, User("daemon").sessionTime);
            Assert.True(TimerRunning);
            Control("power BatteryLow");
            Assert.Contains("Nothing needs to be done for this type power status change", Log);
        }
    }
}
