/*
 * Hands one TargetControlService to ServiceBase.Run, which blocks while the service control
 * manager drives its start and stop.
 */
namespace Weldera.EPC.TargetControlService
{
    static class Program
    {
        static void Main()
        {
            var ServicesToRun = new System.ServiceProcess.ServiceBase[] 
            { 
                new TargetControlService() 
            };

            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }
    }
}
