/*
 * Models one user's time limits and usage counters, stores them as colon-separated lines in
 * LogonTimer.cfg, and reaches that user's Windows session through the Terminal Services API.
 * ReadUserInfo builds the user list from the file, getUser finds an entry by lower-cased ID, and
 * WriteUserInfo saves the list back with ToString(":"), whose field order matches what
 * ReadUserInfo parses. lockSession and showMessage only act once sessionID holds a value other
 * than -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LogonTimerService {
    public class MyUser {
        /// <summary>
        /// Appended to every lock warning so the user can see what each reason code passed to
        /// lockSession means.
        /// </summary>
        private static string strReason = "\r\n" + "\t" + "[6] Session time exceeded; " + "\r\n" +
            "\t" + "[7] Daily limit exceeded; " + "\r\n" + "\t" + "[8] Too little break time taken";
        /// <summary>
        /// Every constructor stores this lower-cased, which is what getUser compares against.
        /// </summary>
        public String id;
        /// <summary>
        /// -1 means no session is attached, and showMessage and lockSession return at once while it
        /// holds this value.
        /// </summary>
        public int sessionID = -1;
        /// <summary>
        /// Every constructor starts the two limits equal. Only dailyUsageLimit is written to the
        /// file, so after a reload actualDailyUsageLimit equals it again.
        /// </summary>
        public int actualDailyUsageLimit, dailyUsageLimit;
        public int sessionTimeLimit, minRecessTime;
        public int dailyUsage;
        public int RecessTime;
        public int sessionTime;
        public bool ifCountUsage;
        public string name;

        /// <summary>
        /// Passing IntPtr.Zero as hServer targets the local server, and wait false returns without
        /// waiting for the disconnect to finish.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSDisconnectSession(IntPtr hServer, int sessionId, bool wait);

        /// <summary>
        /// The two length arguments are in bytes, not characters; see how showMessage computes
        /// them.
        /// </summary>
        [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int WTSSendMessage(
            IntPtr hServer,
            int sessionId,
            [MarshalAs(UnmanagedType.LPTStr)] String title,
            int titleLength,
            [MarshalAs(UnmanagedType.LPTStr)] String message,
            int messageLength,
            int style,
            int timeout,
            out int result,
            bool wait
            );

        /// <summary>
        /// Used for a user with no saved counters, so usage starts at zero, and the creation is
        /// written to the event log under the LogonTimer source.
        /// </summary>
        public MyUser(string id, int dUL, int sTL, int mRT, string name) {
            this.id = id.ToLower();
            this.actualDailyUsageLimit = dUL;
            this.dailyUsageLimit = dUL;
            this.sessionTimeLimit = sTL;
            this.minRecessTime = mRT;
            this.dailyUsage = 0;
            this.sessionTime = 0;
            // A zero minimum recess is stored as a recess time below minus the session limit. For
            // example, sessionTimeLimit 20 gives -21.
            if (minRecessTime == 0)
                this.RecessTime = -this.sessionTimeLimit - 1;
            else
                this.RecessTime = 0;
            this.ifCountUsage = false;

            EventLog.WriteEntry("LogonTimer", "new user created" + "\r\n" + "\t"
                + " userName: " + id + "\r\n" + "\t"
                + " dailyUsageLimit: " + dUL + "\r\n" + "\t"
                + " sessionTimeLimit: " + sTL + "\r\n" + "\t"
                + " minResessTime: " + minRecessTime);
            this.name = name;
        }

        /// <summary>
        /// Restores a user with saved counters, as ReadUserInfo does for each file line, and takes
        /// dU, sT and rT as given.
        /// </summary>
        public MyUser(string id, int dUL, int sTL, int mRT, int dU, int sT, int rT, string name) {
            this.id = id.ToLower();
            this.actualDailyUsageLimit = dUL;
            this.dailyUsageLimit = dUL;
            this.sessionTimeLimit = sTL;
            this.minRecessTime = mRT;
            this.dailyUsage = dU;
            this.sessionTime = sT;
            this.RecessTime = rT;
            this.ifCountUsage = false;

            EventLog.WriteEntry("LogonTimer", "new user created" + "\r\n" + "\t"
                + " userName: " + id + "\r\n" + "\t"
                + " dailyUsageLimit: " + dUL + "\r\n" + "\t"
                + " sessionTimeLimit: " + sTL + "\r\n" + "\t"
                + " minResessTime: " + minRecessTime + "\r\n" + "\t"
                + " dailyUsage: " + dU + "\r\n" + "\t"
                + " sessionTime: " + sT + "\r\n" + "\t"
                + " recessTime: " + rT);
            this.name = name;
        }
        /// <summary>
        /// Fixed defaults are 45 daily, 20 per session and 10 recess, with RecessTime starting at
        /// 11, one above the minimum. Unlike the two constructors above, this one and the next
        /// write nothing to the event log.
        /// </summary>
        public MyUser(string id) {
            this.id = id.ToLower();
            this.actualDailyUsageLimit =
            this.dailyUsageLimit = 45;
            this.sessionTimeLimit = 20;
            this.minRecessTime = 10;
            this.dailyUsage = 0;
            this.sessionTime = 0;
            this.RecessTime = minRecessTime + 1;
            this.ifCountUsage = false;
            this.name = "External user";
        }
        /// <summary>
        /// Uses the same defaults as the ID-only constructor but takes the name from the caller.
        /// </summary>
        public MyUser(string id, string name) {
            this.id = id.ToLower();
            this.actualDailyUsageLimit =
            this.dailyUsageLimit = 45;
            this.sessionTimeLimit = 20;
            this.minRecessTime = 10;
            this.dailyUsage = 0;
            this.sessionTime = 0;
            this.RecessTime = minRecessTime + 1;
            this.ifCountUsage = false;
            this.name = name;
        }

        /// <summary>
        /// The warning is shown before the disconnect. With minRecessTime 0, only the message is
        /// shown.
        /// </summary>
        public void lockSession(int reason) {
            if (sessionID == -1)
                return;

            showMessage("Warning", "Your session is now being locked. Reason code: " + reason.ToString() + strReason);
            if (minRecessTime != 0)//if it was 0 then no need to lock, just let them read the warning
                WTSDisconnectSession(IntPtr.Zero, sessionID, false);
        }
        public void showMessage(string title, string message) {
            int result;
            if (sessionID == -1)
                return;
            // Lengths are characters times Marshal.SystemDefaultCharSize, so "Warning" is 7
            // characters and 14 bytes when that size is 2. Style 0 gives a plain OK box that
            // closes after 10 seconds, and the result code is ignored.
            WTSSendMessage(IntPtr.Zero, sessionID, title, title.Length * Marshal.SystemDefaultCharSize, message, message.Length * Marshal.SystemDefaultCharSize, 0, 10/*second timeout*/, out result, false); // for no wait(async), last param should be false
        }
        /// <summary>
        /// If the file is missing, this returns an empty list and writes an event-log entry.
        /// </summary>
        public static List<MyUser> ReadUserInfo() {
            List<MyUser> users = new List<MyUser>();
            FileInfo fi = new FileInfo(LogonTimerService.getCurrentPath() + @"LogonTimer.cfg");

            if (fi.Exists) {
                using (StreamReader sr = fi.OpenText()) {
                    string s = "";
                    string[] words;
                    // i counts every physical line, comment lines included, so the logged number
                    // matches the line in the file.
                    for (int i = 1; (s = sr.ReadLine()) != null; i++) {
                        if (s.StartsWith("//"))
                            continue;
                        try {
                            // Each line needs at least eight colon-separated fields. Too few
                            // fields or a non-integer value lands in the catch, which logs the
                            // line number and skips the line. Fields after the eighth are ignored,
                            // so a name containing a colon is cut at it.
                            words = s.Split(':');
                            users.Add(new MyUser(words[0].ToLower(),
                                Convert.ToInt32(words[1]), Convert.ToInt32(words[2]),
                                Convert.ToInt32(words[3]), Convert.ToInt32(words[4]),
                                Convert.ToInt32(words[5]), Convert.ToInt32(words[6]), words[7]));
                        } catch {
                            EventLog.WriteEntry("LogonTimer", "Invalid line(s) found in "
                                + "userlist file! Line #: " + i);
                        }
                    }
                }
            } else {
                EventLog.WriteEntry("LogonTimer", "userlist file not exist!-" + fi.DirectoryName);
            }
            return users;
        }

        /// <summary>
        /// Rewrites the whole file as two comment header lines plus one line per user. A user whose
        /// line fails is logged and skipped, and a file-level failure is logged instead of thrown.
        /// </summary>
        public static void WriteUserInfo(List<MyUser> users) {
            try {
                using (StreamWriter sw = new StreamWriter(LogonTimerService.getCurrentPath() + "LogonTimer.cfg")) {
                    sw.WriteLine("// userName:dailyLimit:sessionLimit:minRecessTime:dailyUsage"
                    + ":sessionUsage:recessTime:FullName");
                    sw.WriteLine("// A User's minRecesstime can be set to zero, to disable screen-locking,"
                        + " just show them warning message");
                    foreach (MyUser u in users) {
                        try {
                            // ToString(":") writes the fields in the same order ReadUserInfo reads
                            // them back.
                            sw.WriteLine(u.ToString(":"));
                        } catch {
                            EventLog.WriteEntry("LogonTimer", "Write user error, user: " + u.id);
                        }
                    }
                }
            } catch (Exception e) {
                EventLog.WriteEntry("LogonTimer", "Write file error! Error msg: " + e.Message);
            }
        }
        /// <summary>
        /// The match ignores case because ids are lower-cased at construction. The loop does not
        /// stop at the first match, so with duplicate IDs the last one wins, and no match returns
        /// null.
        /// </summary>
        public static MyUser getUser(string loginID, List<MyUser> userlist) {
            MyUser temp = null;
            foreach (MyUser u in userlist) {
                if (u.id.Equals(loginID.ToLower()))
                    temp = u;
            }
            return temp;
        }

        #region--------------------------------ToString--------------------------------
        /// <summary>
        /// Readable dump for logging, showing each counter as used/limit and daily usage as
        /// usage/limit/actual limit.
        /// </summary>
        public override string ToString() {
            string t = "user ID: " + this.id + "\t";
            t += "   sessionID: " + this.sessionID;
            t += "   CountFlag: " + this.ifCountUsage + "\t";
            t += "   sessionTime: " + this.sessionTime + "/" + this.sessionTimeLimit + "\t";
            t += "   dailyUsage: " + this.dailyUsage + "/" + this.dailyUsageLimit + "/"
                + this.actualDailyUsageLimit + "\t";
            t += "   recessTime: " + this.RecessTime + "/" + this.minRecessTime;

            return t;
        }
        /// <summary>
        /// Persisted form. actualDailyUsageLimit, sessionID and ifCountUsage are left out, and a
        /// null name is written as empty.
        /// </summary>
        public string ToString(string delimiter) {
            return String.Concat(
            this.id, delimiter,
            this.dailyUsageLimit.ToString(), delimiter,
            this.sessionTimeLimit.ToString(), delimiter,
            this.minRecessTime.ToString(), delimiter,
            this.dailyUsage.ToString(), delimiter,
            this.sessionTime.ToString(), delimiter,
            this.RecessTime.ToString(), delimiter,
            String.IsNullOrEmpty(name) ? "" : name
            );
        }
        #endregion--------------------------------------------------------------------
    }
}
