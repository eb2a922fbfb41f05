/*
 * Lets the installer tools register a Windows service named UCRecorder that runs under the
 * LocalSystem account. The constructor builds the service installer and the process installer and
 * adds both to the Installers collection.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace UCRecorder
{
    /// <summary>
    /// The ProjectInstaller class contains and configures the components used to install the call recorder service.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;
        private ServiceInstaller siRecorder;
        private ServiceProcessInstaller spiRecorder;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            this.siRecorder = new System.ServiceProcess.ServiceInstaller();
            this.spiRecorder = new System.ServiceProcess.ServiceProcessInstaller();

            this.siRecorder.Description = "Monitors call recorder";
            this.siRecorder.DisplayName = "UC Recorder";
            this.siRecorder.ServiceName = "UCRecorder";

            this.spiRecorder.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.spiRecorder.Password = null;
            this.spiRecorder.Username = null;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.siRecorder, this.spiRecorder });
        }

        public ProjectInstaller()
        {
            InitializeComponent();
        }

    }
}
