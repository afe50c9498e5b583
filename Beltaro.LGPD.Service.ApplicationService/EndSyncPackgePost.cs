/*
 * Request body that carries only a client id, with no logic.
 */
namespace Beltaro.LGPD.Service.ApplicationService
{
    public class EndSyncPackgePost
    {
        public string ClientId { get; set; }
    }
}
