/*
 * Registers the service with Windows when an installer tool runs this RunInstaller class. It runs
 * under LocalSystem, so no user name or password is set, and starts automatically at boot. Its
 * name is Techno_Watcher, the same ServiceName the service class sets.
 */
using System.Configuration.Install;
using System.ServiceProcess;

using System.ComponentModel;

namespace CYRIVIO_Monitoring_Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "This is the CYRIVIO Watcher Service for the RENNEDOR Product";
            this.serviceInstaller1.DisplayName = "DALVEVEL Watcher";
            this.serviceInstaller1.ServiceName = "Techno_Watcher";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
