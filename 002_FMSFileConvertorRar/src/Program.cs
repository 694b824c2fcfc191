using System.ServiceProcess;

namespace FMS_File_Convertor_Rar
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Run blocks until the service stops; only the service control manager can start this.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            { 
                new File_Convert_Rar()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
