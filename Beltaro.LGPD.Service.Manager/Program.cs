using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Beltaro.LGPD.Service.Manager
{
    static class Program
    {
        /// <summary>
        /// Com o argumento /service (o instalador o acrescenta à linha de comando do serviço) roda
        /// o serviço; sem ele abre a janela do gerenciador.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Contains("/service", StringComparer.OrdinalIgnoreCase))
            {
                ServiceBase.Run(new ServiceBase[] { new BeltaroLgpdService() });
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FrmManager());
            }
        }
    }
}
