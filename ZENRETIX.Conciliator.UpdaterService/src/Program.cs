/*
 * Entry point that hands one UpdaterService instance to the Windows service host through
 * ServiceBase.Run.
 */
using System.ServiceProcess;

namespace ZENRETIX.Conciliator.UpdaterService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new UpdaterService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
