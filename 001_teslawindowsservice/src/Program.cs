/*
 * Entry point that hands one TelsaService to the service control manager; ServiceBase.Run blocks
 * until the service stops, and any exception raised while starting is written to the Application
 * event log as an error.
 */
using System;
using System.ServiceProcess;

namespace tesla_windows_service
{
    static class Program
    {
        static void Main()
        {
            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                new TelsaService()
                };
                ServiceBase.Run(ServicesToRun);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("Application", ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }
}
