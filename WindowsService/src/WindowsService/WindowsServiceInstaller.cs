/*
 * Registers the service at install time: RunInstaller lets the install tool find this class, which
 * runs the process as LocalSystem and starts the service automatically. ServiceName must equal the
 * one set in the service constructor, and DisplayName the one FindInstallPath queries.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.Permissions;

namespace WindowsService
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
                
        public WindowsServiceInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();

            ServiceInstaller serviceInstaller = new ServiceInstaller();

                serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
                serviceProcessInstaller.Username = null;
                serviceProcessInstaller.Password = null;

                serviceInstaller.DisplayName = "ITA Monitor";
                serviceInstaller.StartType = ServiceStartMode.Automatic;
                serviceInstaller.Description = "ITA Monitor allows real time monitoring of Windows Services on local server and sends email alerts upon changing in a Service status and provide a daily statistical report to server administrator.";
            
                serviceInstaller.ServiceName = "ITA Monitor";

                Installers.Add(serviceProcessInstaller);
                Installers.Add(serviceInstaller); 
        }
    }
}
