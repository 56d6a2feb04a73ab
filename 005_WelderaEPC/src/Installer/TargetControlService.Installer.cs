/*
 * Lets the installer tool register this assembly as a Windows service named TargetControlService.
 * It runs under the LocalSystem account.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Weldera.EPC.Installer
{
    /// <summary>
    /// RunInstaller(true) is what makes the install tool find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private readonly ServiceProcessInstaller m_ServiceProcessInstaller;
        private readonly ServiceInstaller m_ServiceInstaller;

        public ProjectInstaller()
        {
            m_ServiceProcessInstaller = new ServiceProcessInstaller();

            // Run the service as LocalSystem
            m_ServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            // LocalSystem needs no credentials, so both are cleared.
            m_ServiceProcessInstaller.Password = null;
            m_ServiceProcessInstaller.Username = null;

            m_ServiceInstaller = new ServiceInstaller { 
                ServiceName = "TargetControlService",
            };
            // Only installers in this collection run during install and uninstall.
            Installers.Add(m_ServiceProcessInstaller);
            Installers.Add(m_ServiceInstaller);
        }
    }
}
