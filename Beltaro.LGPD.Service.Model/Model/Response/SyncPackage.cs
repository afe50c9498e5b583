/*
 * Groups the package entries listed under one client id.
 */
namespace Beltaro.LGPD.Service.Model.Model.Response
{
    public class SyncPackage
    {
        public string ClientId { get; set; }
        public Package[] Packages { get; set; }
    }
}
