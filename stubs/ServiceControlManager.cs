// Stand-in for Windows's Service Control Manager (and sc.exe), which do not run here.
// It loads a service exe, runs the exe's own Main with Mono's ServiceBase.RunService hook set,
// starts the services that Main hands to ServiceBase.Run, then takes control lines on standard
// input: stop, pause, continue, shutdown, control N, session REASON ID, power STATUS, and
// audit ID ACCOUNT SID (the Security log entry that Windows's auditing writes).
// End of input ends it like stop.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ServiceControlManager
{
    public class Scm
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public const string AuditSource = "Microsoft Windows security auditing.";

        private ServiceBase[] services;

        private void Run(ServiceBase[] services)
        {
            this.services = services;
        }

        /// <summary>
        /// Runs the exe's Main and returns the services it hands to ServiceBase.Run.
        /// </summary>
        public static ServiceBase[] Load(string exePath)
        {
            Scm scm = new Scm();
            FieldInfo hook = typeof(ServiceBase).GetField("RunService", Members);
            hook.SetValue(null, Delegate.CreateDelegate(hook.FieldType, scm, "Run"));
            try
            {
                Assembly.LoadFrom(exePath).EntryPoint.Invoke(null, null);
            }
            finally
            {
                hook.SetValue(null, null);
            }
            return scm.services;
        }

        static object Call(ServiceBase service, string name, params object[] args)
        {
            return service.GetType().GetMethod(name, Members).Invoke(service, args);
        }

        public static void Start(ServiceBase service)
        {
            Call(service, "OnStart", (object)new string[0]);
        }

        /// <summary>
        /// Hands one control line to the service; false when the service has ended.
        /// </summary>
        public static bool Control(ServiceBase service, string line)
        {
            string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length == 0 ? "" : words[0])
            {
                case "stop":
                    service.Stop();
                    return false;
                case "shutdown":
                    Call(service, "OnShutdown");
                    return false;
                case "pause":
                    Call(service, "OnPause");
                    break;
                case "continue":
                    Call(service, "OnContinue");
                    break;
                case "control":
                    Call(service, "OnCustomCommand", int.Parse(words[1]));
                    break;
                case "session":
                    SessionChangeDescription change = (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription), Members, null,
                        new object[] { Enum.Parse(typeof(SessionChangeReason), words[1]), int.Parse(words[2]) }, null);
                    Call(service, "OnSessionChange", change);
                    break;
                case "power":
                    Call(service, "OnPowerEvent", Enum.Parse(typeof(PowerBroadcastStatus), words[1]));
                    break;
                case "audit":
                    if (!EventLog.SourceExists(AuditSource))
                        EventLog.CreateEventSource(AuditSource, "Security");
                    EventLog.WriteEntry(AuditSource, "Subject:\r\n\tSecurity ID:\t\t" + words[3] + "\r\n\tAccount Name:\t\t" + words[2],
                        EventLogEntryType.SuccessAudit, int.Parse(words[1]));
                    break;
                default:
                    Console.Error.WriteLine("Unknown control line: " + line);
                    break;
            }
            return true;
        }

        // Ends the process as the SCM does, without Mono's finalizers: the one of an EventLog that
        // still watches a local log throws ObjectDisposedException at exit.
        [DllImport("libc")]
        static extern void _exit(int status);

        static void Main(string[] args)
        {
            ServiceBase service = Load(args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory + "LogonTimerService.exe")[0];
            Start(service);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (!Control(service, line))
                        _exit(0);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(line + ": " + (e.InnerException ?? e).Message);
                }
            }
            service.Stop();
            _exit(0);
        }
    }
}
