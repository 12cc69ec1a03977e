using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using LogonTimerService;
using ServiceControlManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogonTimerService.Tests
{
    /// <summary>
    /// Starts LogonTimerService as Program creates it, through the SCM stand-in, beside the exe
    /// in the test's output folder, and reads what it leaves: the cfg, LastSystemOff.txt, the
    /// Application log and what the wtsapi32 stand-in shows on standard output.
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        protected static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory + "/";
        protected static readonly string Cfg = Dir + "LogonTimer.cfg";
        protected static readonly string LastOff = Dir + "LastSystemOff.txt";
        const string Header = "// userName:dailyLimit:sessionLimit:minRecessTime:dailyUsage:sessionUsage:recessTime:FullName\n"
            + "// A User's minRecesstime can be set to zero, to disable screen-locking, just show them warning message\n";
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic;

        protected ServiceBase service;
        readonly int logged = EventLog.Exists("Application") ? new EventLog("Application").Entries.Count : 0;
        readonly List<Process> processes = new List<Process>();

        protected void Start(string userLines, int minutesSinceSystemOff)
        {
            File.WriteAllText(Cfg, Header + userLines);
            WriteLastSystemOff(minutesSinceSystemOff);
            service = Scm.Load(Dir + "LogonTimerService.exe")[0];
            Scm.Start(service);
        }

        /// <summary>
        /// Starts with the user line and logs on session 0 as daemon, whose usage is then counted.
        /// </summary>
        protected void StartCounting(string userLine)
        {
            RunAsDaemon();
            Start(userLine, 5);
            Control("session SessionLogon 0");
        }

        protected static void WriteLastSystemOff(int minutesAgo)
        {
            File.WriteAllText(LastOff, DateTime.Now.AddMinutes(-minutesAgo).ToString("yyyy MMM dd - HH:mm:ss") + "\n");
        }

        protected void Control(string line)
        {
            Scm.Control(service, line);
        }

        object Field(string name)
        {
            return service.GetType().GetField(name, Members).GetValue(service);
        }

        protected MyUser User(string id)
        {
            return MyUser.getUser(id, (List<MyUser>)Field("users"));
        }

        protected bool TimerRunning
        {
            get { return ((System.Timers.Timer)Field("timer1")).Enabled; }
        }

        protected void Tick()
        {
            service.GetType().GetMethod("OnTimedEvent", Members).Invoke(service, new object[] { null, null });
        }

        /// <summary>
        /// The messages that LogonTimer wrote to the Application log since the test began.
        /// </summary>
        protected string Log
        {
            get
            {
                EventLogEntryCollection entries = new EventLog("Application").Entries;
                return string.Join("\n", Enumerable.Range(logged, entries.Count - logged).Select(i => entries[i])
                    .Where(e => e.Source == "LogonTimer").Select(e => e.Message));
            }
        }

        protected string WaitForLog(string text)
        {
            for (int i = 0; i < 100 && !Log.Contains(text); i++)
                Thread.Sleep(100);
            return Log;
        }

        /// <summary>
        /// Runs a process as the daemon account, the owner that a session change can find here.
        /// </summary>
        protected Process RunAsDaemon()
        {
            Process process = Process.Start("setpriv", "--reuid=daemon --regid=daemon --clear-groups sleep 600");
            processes.Add(process);
            Thread.Sleep(200);
            return process;
        }

        [DllImport("libc")]
        static extern int dup(int fd);
        [DllImport("libc")]
        static extern int dup2(int fd, int fd2);
        [DllImport("libc")]
        static extern int close(int fd);

        /// <summary>
        /// What the native stand-ins show on standard output while the action runs.
        /// </summary>
        protected static string Shown(Action action)
        {
            string path = Path.GetTempFileName();
            int saved = dup(1);
            using (FileStream file = new FileStream(path, FileMode.Create))
            {
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
                try
                {
                    action();
                }
                finally
                {
                    dup2(saved, 1);
                    close(saved);
                }
            }
            return File.ReadAllText(path);
        }

        public void Dispose()
        {
            if (service != null)
            {
                ((System.Timers.Timer)Field("timer1")).Stop();
                ((EventLog)Field("eventLog1")).Dispose();
            }
            foreach (Process process in processes)
                process.Kill();
        }
    }
}
