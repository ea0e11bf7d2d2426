/*
 * Hosts four services in one process. Main first hooks a process-wide handler that logs any
 * unhandled exception under the "GallaTo" source. It then passes the service instances to
 * ServiceBase.Run, which blocks while the service control manager starts and stops them.
 */
using System;
using System.ServiceProcess;
using HPConfiguration;

namespace GallaTo
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(LogUnhandledException);
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new GallaTo.HPHealthMon(),
                new GallaTo.HPDiskMon(),
                new GallaTo.HPNetMon(),
                new GallaTo.HPMCPCMon()
            };
            ServiceBase.Run(ServicesToRun);
        }

        static void LogUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HpAppLog log = new HpAppLog("GallaTo");
            Exception ex = (Exception)e.ExceptionObject;
            log.Error(ex.Message, ex);
        }
    }
}
