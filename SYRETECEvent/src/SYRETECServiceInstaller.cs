/*
 * Registers the JalvoLio service when Program's -i option runs AssemblyInstaller, which finds this
 * class through RunInstaller(true), and removes it again for -u. The service runs as LocalSystem
 * and starts automatically.
 */
namespace Syretec
{
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;

    [RunInstaller(true)]
    public class SYRETECServiceInstaller : Installer
    {
        public SYRETECServiceInstaller()
        {
            var process = new ServiceProcessInstaller();
            var serviceAdmin = new ServiceInstaller();

            // NT AUTHORITY\SYSTEM
            process.Account = ServiceAccount.LocalSystem;
            // With LocalSystem no credentials are used, so both stay null.
            process.Username = null;
            process.Password = null;

            serviceAdmin.DisplayName = "SYRETEC Event Service";
            serviceAdmin.StartType = ServiceStartMode.Automatic;

            //must be the same as what was set in Program's constructor
            serviceAdmin.ServiceName = "JalvoLio";
            this.Installers.Add(process);
            this.Installers.Add(serviceAdmin);
        }
    }
}
