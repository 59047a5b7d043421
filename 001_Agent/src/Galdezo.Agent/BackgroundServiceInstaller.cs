/*
 * Registers the agent as a Windows service named GaldezoAgent that runs under the LocalSystem
 * account and starts automatically; RunInstaller(true) lets installation tools find and run this
 * installer.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;


namespace Galdezo.Agent
{
    [RunInstaller(true)]
    public class ServiceInstaller: Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        public ServiceInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceInstaller.DisplayName = "GaldezoAgent";
            this.serviceInstaller.ServiceName = "GaldezoAgent";
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }
    }
}
