/*
 * Registers the mail printing service with the Windows service control manager when the assembly
 * is run through an installer tool such as InstallUtil. The service is set to start automatically
 * and to run under a user account.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace PelriRia.ExchangeUtils.MailPrintingService
{
    [RunInstaller(true)]
    public class MailPrintingServiceInstaller : Installer
    {
        private ServiceInstaller m_serviceInstaller;
        private ServiceProcessInstaller m_processInstaller;

        public MailPrintingServiceInstaller()
        {
            m_serviceInstaller = new ServiceInstaller();
            m_processInstaller = new ServiceProcessInstaller();

            // With ServiceAccount.User and no username or password set, the installer asks for
            // credentials during installation.
            m_processInstaller.Account = ServiceAccount.User;

            m_serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // The name the service is registered under in the service control manager.
            m_serviceInstaller.ServiceName = "PelriRia Mail Printing Service";

            // Both installers must be added for installation to register the service and its
            // account.
            this.Installers.Add(m_serviceInstaller);
            this.Installers.Add(m_processInstaller);
        }

        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
