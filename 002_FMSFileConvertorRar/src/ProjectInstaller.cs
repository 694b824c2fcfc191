/*
 * Marked with RunInstaller so installation tools pick up this class, whose InitializeComponent
 * registers the service to run under LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FMS_File_Convertor_Rar
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

       

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
