/*
 * Installer found through RunInstaller; it registers the service to run as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace CloudDataRecoveryService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
            // Set after InitializeComponent, which creates this installer and clears its user name
            // and password.
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
        }
    }
}
