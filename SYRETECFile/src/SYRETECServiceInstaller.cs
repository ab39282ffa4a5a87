/*
 * Lets the install framework register the SYRETECFile service. AssemblyInstaller finds this class
 * through RunInstaller(true) and installs a service that runs as LocalSystem and starts
 * automatically.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace Syretec
{
    [RunInstaller(true)]
    public class SYRETECServiceInstaller : Installer
    {
        public SYRETECServiceInstaller()
        {
            ServiceProcessInstaller process = new ServiceProcessInstaller();
            ServiceInstaller service = new ServiceInstaller();

            // LocalSystem needs no credentials, so the user name and password stay null.
            process.Account = ServiceAccount.LocalSystem;
            process.Username = null;
            process.Password = null;

            service.DisplayName = "SYRETEC File Service";
            service.StartType = ServiceStartMode.Automatic;
            service.ServiceName = "SYRETECFile"; //must match the ServiceName property of the desired SYRETECFile class instance

            this.Installers.Add(process);
            this.Installers.Add(service);
        }
    }
}
