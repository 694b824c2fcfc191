using System.ServiceProcess;

namespace CYRIVIO_Monitoring_Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new Techno_Monitoring_Service()
            };
            // Run blocks until the service stops and works only under the Service Control Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
