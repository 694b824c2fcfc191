using System.ServiceProcess;

namespace QuavaRa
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
                new ZENTAVEX_Service()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
