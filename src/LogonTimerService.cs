/*
 * Meters minutes of computer use for a list of supervised users and locks their sessions when a
 * session or daily limit is reached, running as a Windows service. OnStart loads the user list and
 * credits each user with the minutes elapsed since the last recorded shutdown or suspend. After
 * that, OnTimedEvent updates the list once a minute and writes it back every fifth tick. Session,
 * power and Security-log screensaver events turn each user's ifCountUsage flag on or off. Logon,
 * unlock and an unprotected screensaver dismissal go through authorizeUser, while lock, logoff and
 * disconnect stop counting. The shutdown or suspend time is kept in LastSystemOff.txt beside the
 * executable.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Timers;
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;

namespace LogonTimerService
{
    public partial class LogonTimerService : ServiceBase
    {
        /// <summary>
        /// Ticks once a minute, and each tick counts as one minute of usage or recess, so every
        /// limit and recess value on MyUser is in minutes.
        /// </summary>
        private System.Timers.Timer timer1;
        /// <summary>
        /// Replaced by MyUser.ReadUserInfo in OnStart, and bound to Windows sessions through each
        /// user's sessionID as session changes arrive.
        /// </summary>
        private List<MyUser> users;
   
        /// <summary>
        /// Used as the event ID of this service's own log entries and as the reason code passed to
        /// lockSession.
        /// </summary>
        public enum EVENTID
        {
            START = 1,
            STOP , //2
            SUSPEND ,  //3
            RESUME ,  //4
            TICKER ,  //5
            EXCEED_SESSIONLIMIT , //6
            EXCEED_DAILYLIMIT , //7
            RECCESS_TIME_TOO_SHORT,  //8
            USER_FOUND,// 9
            USER_NOTFOUND, //10
            SESSIONCHANGE,//11
            POWERSTATUSCHANGE,//12
            SCREENSAVER,//13
            DAILYUSAGE_INCREASED//14
        }


        //Folder of the executable
        public static string getCurrentPath()
        {
            // GetDirectoryName of the CodeBase URI keeps the file: scheme, which the Replace calls
            // strip whether or not a backslash follows it.
            String path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            path = path.Replace(@"file:\", "").Replace("file:", "");
            // The trailing separator lets callers append a bare file name such as
            // LastSystemOff.txt or targetuser.txt.
            return path + System.IO.Path.DirectorySeparatorChar;
        }

        /**************************************************
         * Save shutdown time
         ************************************************/
        private bool saveLastSysOffTime()
        {
            try
            {
                string currentPath = getCurrentPath();

                // Overwrites the file with one line in the same format that getLastSysOffTime
                // parses with ParseExact, so the two format strings must stay identical.
                using (StreamWriter SW = new StreamWriter(currentPath + "LastSystemOff.txt"))
                    SW.WriteLine(DateTime.Now.ToString("yyyy MMM dd - HH:mm:ss"));
                EventLog.WriteEntry(EVENT_LOG_SRC, "Successfully wrote heartbeat time: " + DateTime.Now.ToString("yyyy MMM dd - HH:mm:ss"));
                return true;
            }
            catch
            {
                // Any I/O failure is logged and reported as false; the callers shown do not check
                // the result.
                EventLog.WriteEntry(EVENT_LOG_SRC, "Failed to write system last off timestamp to file");
                return false;
            }

        }



        /*******************************************
         * Get a log of last service end at time
         ******************************************/
        private int saveUserFrequency = 0;
        /// <summary>
        /// Shared by getLastSysOffTime, OnStart and the suspend branch of OnPowerEvent;
        /// saveUserFrequency just above counts ticks between user-data writes.
        /// </summary>
        private DateTime lastSysOffTime = DateTime.Now;
        /// <summary>
        /// If the file is missing, empty or unparsable, lastSysOffTime stays at midnight two days
        /// ago, so callers compute at least 2880 elapsed minutes. An empty file makes ReadLine
        /// return null, ParseExact throws, and the catch keeps that default.
        /// </summary>
        private void getLastSysOffTime()
        {
            //set the default system off time to 2 days before
            lastSysOffTime = DateTime.Today - TimeSpan.FromDays(2);
            try
            {
                FileInfo TestFile = new FileInfo(getCurrentPath() + "LastSystemOff.txt");
                if (TestFile.Exists)
                {
                    using (StreamReader SR = TestFile.OpenText())
                    {
                        // A null provider means the current culture, so the MMM month abbreviation
                        // must match what saveLastSysOffTime wrote under the same culture.
                        lastSysOffTime = DateTime.ParseExact(SR.ReadLine(), "yyyy MMM dd - HH:mm:ss", null);
                        EventLog.WriteEntry(EVENT_LOG_SRC, "Successfully read lastSysOffTime: " + lastSysOffTime.ToLongTimeString());
                    }
                }
            }
            catch
            {
                EventLog.WriteEntry(EVENT_LOG_SRC, "Failed to read system last off timestamp from file");
            }

        }



        /***********************************************
         * Helper service function
         ***********************************************/


        public static String getOwnerNameFromSessionID(int sessionId)
        {

            String ownerName;
            // Returns the owner of the first process in the session whose account is
            // domain-qualified and not under NT AUTHORITY, or null if no process qualifies.
            Process[] processList = Process.GetProcesses();
            foreach (Process p in processList)
            {
                if (p.SessionId == sessionId)
                {

                    try
                    {
                        // Reading Handle or the token can throw for processes this service cannot
                        // open, and SID_2_Name throws Win32Exception when the lookup fails; in
                        // either case the process is skipped.
                        ownerName = Process2user.processHandle_2_OwnerName(p.Handle);
                    }

                    catch (Exception)
                    {
                        //Assume an unaccessable process
                        continue;
                    }
                    if (ownerName == null) continue;

                    //All our users are domain ('\') users
                    if (!ownerName.Contains(@"\"))
                        continue;

                    //We're not interested in services
                    if (ownerName.Split('\\')[0].Equals("NT AUTHORITY"))
                        continue;

                    // The first qualifying process wins, in the order Process.GetProcesses returns
                    // them.
                    return ownerName;

                }

            }
            return null;

        }


        /*=====================*
         * Authorize a user
         ***********************/
        private void authorizeUser(ref MyUser u, ref string msg)
        {
            // Starts permissive; each failed check below clears permission and sets the code. When
            // both checks fail, the later recess code is the one passed to lockSession.
            bool permission = true;

            int code=0;
            msg += "\r\n Authorizing user: " + u.id;
            msg += "\r\n\tTime of Day in minutes: " + (int)(DateTime.Now.TimeOfDay.TotalMinutes);
            // It counts as a new day when fewer minutes have passed since midnight than the user
            // has been in recess, so the recess began before midnight, or when the recess exceeds
            // a full day (1440). Example: at 00:30 with RecessTime 45, 30 < 45, so dailyUsage
            // resets.
            if ((DateTime.Now.TimeOfDay < System.TimeSpan.FromMinutes(u.RecessTime)) || (u.RecessTime > 1440))
            {
                msg += "\r\n\tIt's a new day.";
                u.dailyUsage = 0;
            }
            else
                msg += "\r\n\tSame day: yes";



            // Runs after the possible reset, so on a new day this check fails only when
            // actualDailyUsageLimit is zero or negative.
            if (u.dailyUsage >= u.actualDailyUsageLimit)
            {
                code = (int)EVENTID.EXCEED_DAILYLIMIT;
                msg += "\r\nDaily limit exceeded";
                permission = false;
            }

            //We don't mind if they are exceed the session time if they have already recessed
            if ((u.RecessTime < u.minRecessTime)&&(u.sessionTime >= u.sessionTimeLimit))
            {
                code = (int)EVENTID.RECCESS_TIME_TOO_SHORT;
                msg += "\r\nSession limit exceeded";
                permission = false;
            }

            // Counting resumes only on a grant; a denied user accrues recess minutes on each tick
            // instead.
            u.ifCountUsage = permission;
            msg += "\r\n\tPermission Granted? " + permission.ToString();
            msg += "\r\n\tu.ifCountUsage set to " + permission.ToString();
            if (permission)
            {
                msg += "\r\n\tRecessTime reset to zero";
                // Recess is measured from zero again at the next lock or logoff.
                u.RecessTime = 0;
            }
            else
            {
                msg += "\r\n\tLocking screen";
                u.lockSession(code);
            }

        }

        //=========================================================================
        // **** Service Entry Point ***
        //=========================================================================

        public LogonTimerService()
        {
            // Sets up eventLog1 on the Security log, with eventLog1_EntryWritten as its handler,
            // and sets the service's session, power, pause and shutdown capabilities.
            InitializeComponent();
            
            //write to event only if validity is violated
            this.AutoLog = false;
            timer1 = new System.Timers.Timer();
            timer1.AutoReset = true;

            /// IMPORTANT-----------------------------
            timer1.SynchronizingObject = this.label1;

            // One minute, which matches the single-minute increments in OnTimedEvent.
            timer1.Interval = 60 * 1 * 1000;
            timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimedEvent);
            // Stays empty until OnStart loads it, so events that arrive earlier find no users.
            users = new List<MyUser>();
        }


        /// <summary>
        /// Each tick adds a minute either to the usage counters of counted users or to the recess
        /// of uncounted ones. It then applies at most one action per user, in this order: session
        /// lock, daily lock, daily warning, session warning.
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            foreach (MyUser u in users)
            {
                if (u.ifCountUsage)
                {
                    // The check below clears dailyUsage when the session has run longer than the
                    // minutes since midnight. Example: at 00:20 with sessionTime 45, the day's
                    // usage restarts at zero.
                    u.sessionTime += 1;
                    u.dailyUsage += 1;

                    //Reset Last session time if after new day change
                    if (u.sessionTime > DateTime.Now.TimeOfDay.TotalMinutes)
                        u.dailyUsage = 0;

                    //If session only reset after several minutes of recess
                    if (u.minRecessTime == 0)
                    {
                        // With no recess requirement, both counters wrap modulo their limits, so
                        // both limits must be nonzero here. Example: sessionTime 60 with a limit
                        // of 60 becomes 0, and the lock branches below are not reached by wrapped
                        // counters.
                        u.sessionTime = (u.sessionTime % u.sessionTimeLimit);
                        u.dailyUsage = (u.dailyUsage % u.actualDailyUsageLimit);
                    }

                    // Example for the daily warning branch: with a limit of 120 and usage of 117,
                    // 3 < 5 and minRecessTime is nonzero, so the user is told they will be locked
                    // in 3 minutes.
                    if (u.sessionTime >= u.sessionTimeLimit)
                    {
                        u.lockSession((int)EVENTID.EXCEED_SESSIONLIMIT);
                    }

                    else if (u.dailyUsage >= u.actualDailyUsageLimit)
                    {
                        u.lockSession((int)EVENTID.EXCEED_DAILYLIMIT);
                    }

                    else if ((u.actualDailyUsageLimit - u.dailyUsage < 5) && (u.minRecessTime > 0))
                    {
                        u.showMessage("Warning", "You are reaching your daily usage limit and will be locked in " + (u.actualDailyUsageLimit - u.dailyUsage) + " minutes.");
                    }

                    else if (u.sessionTimeLimit - u.sessionTime < 3)
                    {
                        // Repeats on every tick while fewer than 3 session minutes remain and no
                        // earlier branch applies.
                        u.showMessage("Warning", "You have been using computer for a while, why don't you save your work and take a break?");
                    }
                }
                else
                {
                    // Example: with minRecessTime 15, sessionTime clears on the 15th uncounted
                    // tick; with minRecessTime 0, it clears on the 11th. RecessTime itself keeps
                    // growing until authorizeUser grants access.
                    u.RecessTime++;

                    //stop reset only when the recess time longer than 10 minutes
                    if ((u.minRecessTime == 0 && u.RecessTime > 10) || (u.minRecessTime != 0 && u.RecessTime >= u.minRecessTime))
                        u.sessionTime = 0;
                }
                   


                
            }
            // User data is written about every five minutes, as well as in OnStop and OnShutdown.
            saveUserFrequency++;
            if (saveUserFrequency == 5)
            {
                MyUser.WriteUserInfo(users);
                saveUserFrequency = 0;
            }
        }

        /// <summary>
        /// Loads users, credits the downtime as recess and starts the timer. A load failure or an
        /// empty list logs an entry and stops the service.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            //Read sysOfftime
            int TimePassed = 0;
            try
            {
                getLastSysOffTime();
                // TimePassed stays 0 if this throws; if the file is missing, it is measured from
                // the two-day default.
                TimePassed = (int)((DateTime.Now - lastSysOffTime).TotalMinutes);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(EVENT_LOG_SRC, "Exception during service start|Reading last heartbeat: " + ex.Message,
                    System.Diagnostics.EventLogEntryType.Information,
                    (int)EVENTID.START);
            }

            try
            {
                users = MyUser.ReadUserInfo();
                // Add back system off time
                foreach (MyUser user in users)
                {
                    // Downtime counts as recess. The comparison here is strictly greater than,
                    // whereas the tick handler uses greater-or-equal when minRecessTime is
                    // nonzero.
                    user.RecessTime += TimePassed;
                    // if recess time is more than period-length reset session time
                    if (user.RecessTime > user.minRecessTime) user.sessionTime = 0;
                }

                timer1.Start();
                base.OnStart(args);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(EVENT_LOG_SRC, "Exception during service start: " + ex.Message,
                    System.Diagnostics.EventLogEntryType.Information,
                    (int)EVENTID.TICKER);
                Stop();
            }

            // An empty list is treated like a failed load and stops the service.
            if (users.Count == 0 || users == null)
            {
                EventLog.WriteEntry(EVENT_LOG_SRC,
                    "Failed to initialize supervised user list",
                    System.Diagnostics.EventLogEntryType.Information,
                    (int)EVENTID.TICKER);
                Stop();
            }
        }
        

        /// <summary>
        /// The timer stops before the final write so that no tick changes counters while they are
        /// saved; the list is then cleared.
        /// </summary>
        protected override void OnStop()
        {
             
            EventLog.WriteEntry(EVENT_LOG_SRC, "Stopping service...",
                System.Diagnostics.EventLogEntryType.Information,
                (int)EVENTID.STOP);
            timer1.Stop();
            MyUser.WriteUserInfo(users);
            users.Clear();
            
            base.OnStop();
        }

        /// <summary>
        /// Saves user data and the timestamp that the next OnStart subtracts from the current time
        /// to credit downtime as recess.
        /// </summary>
        protected override void OnShutdown()
        {
            EventLog.WriteEntry(EVENT_LOG_SRC,
                "System shutting down, record user data and SysOffTime",
                System.Diagnostics.EventLogEntryType.Information,
                (int)EVENTID.STOP);

           
            MyUser.WriteUserInfo(users);
            saveLastSysOffTime();
            base.OnShutdown();
        }

        /// <summary>
        /// Pausing and continuing only stop and start the tick timer; counters keep their values.
        /// </summary>
        protected override void OnPause()
        {
            timer1.Stop();
            base.OnPause();

        }

        protected override void OnContinue()
        {
            timer1.Start();
            base.OnContinue();

        }
        /// <summary>
        /// Finds the user bound to the session ID, or binds one by resolving the session's owner
        /// account, then grants or stops counting according to the reason. The whole trace is built
        /// in nextLine and logged once.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            


            string nextLine = "SessionChnage - Entering Status\r\n";

            // The timer is held off while the list is read and changed, and each of the three exit
            // paths below restarts it.
            timer1.Stop();


            nextLine += changeDescription.Reason;
            MyUser user = null;
            foreach (MyUser u in users)
            {
                nextLine += "\r\n" + u.ToString();
                // There is no break, so if several users share a sessionID the last match wins.
                if (u.sessionID == changeDescription.SessionId)
                {
                    nextLine += "   >>>> matched! <<<<";
                    user = u;
                }
            }


            /********************************************************
             * Check preliminary condition
             ********************************************************/

            if (user == null)
            {

                // If sessionChange is logon, unlock, or remote connect events we don't know who the user is
                // because the user ID is displayed belatedly, thereby we need to set session IDs here
                String ownerName = getOwnerNameFromSessionID(changeDescription.SessionId);
                // With no resolvable owner, the change is ignored without a log entry.
                if (ownerName != null)
                    nextLine += "\r\nID for this session change is " + ownerName;
                else
                {
                    timer1.Start();
                    base.OnSessionChange(changeDescription);
                    return;
                }

                // The domain is dropped and the name lowercased, so u.id must be stored in
                // lowercase for Equals to match.
                string idName = ownerName.Split('\\')[1].ToLower();

                bool matched = false;
                foreach (MyUser u in users)
                {
                    if (u.id.Equals(idName))
                    {
                        matched = true;
                        u.sessionID = changeDescription.SessionId;
                        user = u;
                        nextLine += "\r\nuser.sessionID set to: " + u.sessionID;
                    }

                }
                if (!matched)
                {
                    
                    nextLine += "\r\n" + idName + " is not in supervised list, return OnSessionChange";
                    EventLog.WriteEntry(EVENT_LOG_SRC, nextLine, System.Diagnostics.EventLogEntryType.Information, (int)EVENTID.SESSIONCHANGE);
                    timer1.Start();
                    base.OnSessionChange(changeDescription);

                    return;

                }
            }
            // Any reason not listed here, such as a remote-control change, leaves the user's flags
            // unchanged.
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                    
                    authorizeUser(ref user, ref nextLine);

                    break;

                case SessionChangeReason.ConsoleDisconnect:
                case SessionChangeReason.RemoteDisconnect:
                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.SessionLock:
                    nextLine += "\r\n\tUser:  " + user.id + " \r\n\tTime" + DateTime.Now.ToLongTimeString();
                    user.ifCountUsage = false;
                    // Only logoff unbinds the session with -1; a locked or disconnected session
                    // stays bound, so a later unlock finds the user by sessionID directly.
                    if (changeDescription.Reason.Equals(SessionChangeReason.SessionLogoff))
                        user.sessionID = -1;
                                        
                    break;
            }
            nextLine += "\r\n SessionChange - Exiting status";
            foreach (MyUser u in users)
            {
                nextLine += "\r\n" + u.ToString();
            }
            
            EventLog.WriteEntry(EVENT_LOG_SRC, nextLine, System.Diagnostics.EventLogEntryType.Information, (int)EVENTID.SESSIONCHANGE);
            timer1.Start();
            base.OnSessionChange(changeDescription);
            
            
            
        }


        /// <summary>
        /// On suspend, the time is written to file; on resume it is read back and the elapsed
        /// minutes are added to every user's recess, as OnStart does.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            string nextLine = "Powerstatus Changed : " + powerStatus.ToString();
            foreach (MyUser u in users)
            {
                nextLine += "\r\n" + u.ToString();
            }
            int RecessTime;

            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    timer1.Stop();
                    // Resume reads the time back from the file rather than from this field, so if
                    // the write fails, resume uses an older timestamp or the two-day default.
                    lastSysOffTime = DateTime.Now;
                    saveLastSysOffTime();
                    break;
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                    getLastSysOffTime();
                    // Example: suspending at 22:00 and resuming at 07:30 gives 570 minutes, which
                    // clears sessionTime for any minRecessTime below 570.
                    RecessTime = (int)((DateTime.Now - lastSysOffTime).TotalMinutes);
                    nextLine += "\r\n\trecorded suspend time: " + lastSysOffTime.ToString("yyyy MMM dd - HH:mm:ss");
                    nextLine += "\r\n\tDuration between system off and back on: " + (int)((DateTime.Now - lastSysOffTime).TotalMinutes);
                    foreach (MyUser u in users)
                    {
                        u.RecessTime += RecessTime;
                        if (u.RecessTime > u.minRecessTime) u.sessionTime = 0;
                        
                    }
                    

                    timer1.Start();
                    break;
                default:
                    nextLine += "\r\n\tNothing needs to be done for this type power status change";
                    break;
            }
            
            foreach (MyUser u in users)
            {
                nextLine += "\r\n" + u.ToString();
            }
            EventLog.WriteEntry(EVENT_LOG_SRC, nextLine, System.Diagnostics.EventLogEntryType.Information, (int)EVENTID.POWERSTATUSCHANGE);
            // Other power statuses change nothing apart from the log entry.
            return base.OnPowerEvent(powerStatus);
        }
        /// <summary>
        /// Used as the event source name for every entry this service writes.
        /// </summary>
        const String EVENT_LOG_SRC = "LogonTimer";


        /// <summary>
        /// Reacts only to Security log entries 4802 and 4803, which the code treats as screensaver
        /// invoked and dismissed.
        /// </summary>
        private void eventLog1_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            if ((e.Entry.InstanceId != 4802) && !(e.Entry.InstanceId == 4803)) return;

            string nextLine = "";
            string userName = "~notfound~", SID = "";

            if (e.Entry.InstanceId == 4802)
                nextLine = "Screensaver invoke - Entering state\r\n";
            else
                nextLine = "Screensaver dismissed - Entering State";
            foreach (MyUser u in users)
            {
                nextLine += "\r\n" + u.ToString();
            }

            

            // Look for User name and SID strings, the one prefaced by Security ID or Account Name
            string[] eventMessageLines = e.Entry.Message.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // The SID is the text after the first colon on the last Security ID line seen before
            // the first Account Name line; the loop stops at that Account Name.
            foreach (string eMessage in eventMessageLines)
            {
                if (eMessage.Contains("Security ID"))
                {
                    SID = eMessage.Split(':')[1].Trim();
                }
                if (eMessage.Contains("Account Name"))
                {
                    userName = eMessage.Split(':')[1].Trim();
                    break;
                }

            }

            if (userName.Equals("~notfound~"))
            {
                nextLine += "\r\nA valid user name cannot be found in screensaver event!";
            }

            else
            {
                int passProtected = -1;

                // Matching goes through MyUser.getUser with the name exactly as the event text
                // gives it.
                MyUser u = MyUser.getUser(userName, users);

                if (u == null)
                    nextLine += "\r\nUser not in supervised list";
                else
                {
                    nextLine += "\r\nMatched User: " + u.id;
                    if (e.Entry.InstanceId == 4802)
                    {
                        // Invocation only pauses counting; it never locks or authorizes.
                        if (u.ifCountUsage == true) 
                        {
                            u.ifCountUsage = false;
                            nextLine += "\r\n User " + u.id + " timer paused";
                        }
                    }

                    /*** if unlock password is not required, the session locked event only have (4803) but none (4802) */
                    if (e.Entry.InstanceId == 4803)
                    {


                        // To recognize whether screensaver is password protected
                        // look into HKCU\Control Panel\Desktop\
                        try
                        {
                            // Reads ScreenSaverIsSecure from the user's hive under HKEY_USERS by
                            // SID. The -1 default comes back when the value is missing, while a
                            // missing key returns null, which Convert.ToInt32 turns into 0.
                            Object o = Registry.GetValue(@"HKEY_USERS\" + String.Format(@"{0}\{1}", SID, @"Control Panel\Desktop"), "ScreenSaverIsSecure", -1);
                            passProtected = Convert.ToInt32(o);

                            nextLine += "\r\nScreenSaverIsSecure:" + passProtected;
                        }
                        catch (Exception ex)
                        {
                            EventLog.WriteEntry(EVENT_LOG_SRC, "Failed to read screensaver configuration. Error: " + ex.Message, EventLogEntryType.Error, (int)EVENTID.SCREENSAVER);
                        }

                        // Only 0 authorizes here; any other value, including -1 after a failed
                        // read, leaves the user uncounted until an unlock session change runs
                        // authorizeUser.
                        if (passProtected.Equals(0))
                            authorizeUser(ref u, ref nextLine);
                        else
                            nextLine += "\r\nScreensaver is password protected, authorization will be handled by subsequent unlock event";
                    }

                }
            }
            nextLine += "\r\n Screensaver Exiting Status ";
            foreach (MyUser u in users)
            {
                nextLine += "\r\n" + u.ToString();
            }
            EventLog.WriteEntry(EVENT_LOG_SRC, nextLine, System.Diagnostics.EventLogEntryType.Information, (int)EVENTID.SCREENSAVER);

        }


        // To handle master admin for remote user time modification
        const Int32 TimeChgCustCode = 128 + 1;
        /// <summary>
        /// Command 129 lies in the 128–255 range the service control manager allows for custom
        /// codes. It sets one user's daily limit from targetuser.txt, whose first line is the user
        /// id and second line the new limit in minutes.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            if (command == TimeChgCustCode)
            {
                try
                {
                    string userId;
                    string content;
                    FileInfo TestFile = new FileInfo(getCurrentPath() + "targetuser.txt");
                    if (TestFile.Exists)
                    {

                        using (StreamReader SR = TestFile.OpenText())
                        {
                            userId = SR.ReadLine();
                            // Any exception while reading the file, finding the user or converting
                            // the limit ends in the catch and is logged as a warning.
                            MyUser m_user = MyUser.getUser(userId, users);

                            content = SR.ReadLine();
                            m_user.actualDailyUsageLimit = Convert.ToInt32(content);
                            EventLog.WriteEntry(EVENT_LOG_SRC, "user time changed to " + m_user.actualDailyUsageLimit,
                                EventLogEntryType.Information,
                                (int)EVENTID.DAILYUSAGE_INCREASED);
                        }


                    }
                }
                catch
                {
                    EventLog.WriteEntry(EVENT_LOG_SRC, "Failed to set new daily usage limit",
                        EventLogEntryType.Warning,
                        (int)EVENTID.DAILYUSAGE_INCREASED);
                }

                // A handled command returns without calling the base handler.
                return;

            }

            base.OnCustomCommand(command);
        }




    }


}
