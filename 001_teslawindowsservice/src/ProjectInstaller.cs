/*
 * Installer that InstallUtil picks up through RunInstaller(true). It registers the service under
 * the same ServiceName that TelsaService sets, running as LocalSystem and starting automatically.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace tesla_windows_service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        /// <summary>
        /// LocalSystem gives the service the rights it needs to run shutdown.exe and listen on port
        /// 8085; Username and Password stay null because that account needs neither.
        /// </summary>
        private ServiceProcessInstaller TeslaServiceProcessInstaller;
        /// <summary>
        /// The Automatic start type makes the service start at boot without anyone logging on.
        /// </summary>
        private ServiceInstaller TeslaServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.TeslaServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.TeslaServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // TeslaServiceProcessInstaller
            // 
            this.TeslaServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.TeslaServiceProcessInstaller.Password = null;
            this.TeslaServiceProcessInstaller.Username = null;
            // 
            // TeslaServiceInstaller
            // 
            this.TeslaServiceInstaller.DisplayName = "Tesla Service 2.0";
            this.TeslaServiceInstaller.ServiceName = "TeslaService";
            this.TeslaServiceInstaller.StartType = ServiceStartMode.Automatic;
            this.TeslaServiceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.TeslaServiceProcessInstaller,
            this.TeslaServiceInstaller});

        }

        #endregion
    }
}
