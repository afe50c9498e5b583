/*
 * One listed package: its identifier and the URL it is fetched from.
 */
namespace Beltaro.LGPD.Service.Model.Model.Response
{
    public class Package
    {
        public string Id { get; set; }
        public string URL { get; set; }
    }
}
