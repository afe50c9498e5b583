using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Beltaro.LGPD.Service.Manager
{
    /// <summary>
    /// Instalador usado por Util.InstallService (AssemblyInstaller).
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = BeltaroLgpdService.Name, StartType = ServiceStartMode.Automatic });
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            // O Windows inicia o serviço com o mesmo argumento que Program.Main espera.
            Context.Parameters["assemblypath"] = "\"" + Context.Parameters["assemblypath"] + "\" /service";
            base.OnBeforeInstall(savedState);
        }
    }
}
