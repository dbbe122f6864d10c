using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using AlarmDiskShared;

namespace AlarmDiskService {
    /// <summary>
    /// What SelfInstaller's /i and /u install and remove: the service, started with Windows and
    /// run as LocalSystem, which opens the drives and writes under HKEY_LOCAL_MACHINE.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        public ProjectInstaller() {
            ServiceProcessInstaller process = new ServiceProcessInstaller();
            process.Account = ServiceAccount.LocalSystem;

            ServiceInstaller service = new ServiceInstaller();
            service.ServiceName = ADDefines.EVENTLOG_SERVICE_NAME;
            service.StartType = ServiceStartMode.Automatic;

            Installers.Add(process);
            Installers.Add(service);
        }
    }
}
