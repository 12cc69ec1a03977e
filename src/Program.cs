/*
 * Entry point that hands a single LogonTimerService instance to the Windows service control
 * manager through ServiceBase.Run.
 */
using System.ServiceProcess;

namespace LogonTimerService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new LogonTimerService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
