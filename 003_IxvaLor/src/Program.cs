using System.ServiceProcess;

namespace IxvaLor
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
                new RENNEDOR_Notification_Service()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
