using System.ServiceProcess;
using System.Timers;
using Beltaro.LGPD.Service.ApplicationService;

namespace Beltaro.LGPD.Service.Manager
{
    /// <summary>
    /// O serviço: um único App, que guarda ambientes, tokens e última execução entre as chamadas,
    /// roda o Download na partida e depois a cada minuto (o App pula os ambientes fora do
    /// intervalo).
    /// </summary>
    public class BeltaroLgpdService : ServiceBase
    {
        public const string Name = "Beltaro.LGPD.Service";

        private App _app;
        private Timer _timer;

        public BeltaroLgpdService()
        {
            ServiceName = Name;
        }

        protected override void OnStart(string[] args)
        {
            _app = new App();
            _app.Download();
            _timer = new Timer(60000);
            _timer.Elapsed += (sender, e) => _app.Download();
            _timer.Start();
        }

        protected override void OnStop()
        {
            _timer?.Stop();
        }
    }
}
