// Stand-in for the launcher service PasswordReset.Service.ServiceHost.exe, whose own program is not in
// this repository: it holds only what PasswordReset.InstallUtil needs of it, the installers that register
// the service PasswordReset.Launcher and a ServiceBase of that name, and does no work of its own.
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PasswordReset.Service.ServiceHost
{
    [RunInstaller(true)]
    public class LauncherInstaller : Installer
    {
        public LauncherInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "PasswordReset.Launcher" });
        }
    }

    class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase { ServiceName = "PasswordReset.Launcher" });
        }
    }
}
