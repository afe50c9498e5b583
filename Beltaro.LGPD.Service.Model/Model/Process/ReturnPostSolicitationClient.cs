/*
 * Carries the single boolean result answered for a posted solicitation.
 */
namespace Beltaro.LGPD.Service.Model.Model.Process
{
    public class ReturnPostSolicitationClient
    {
        public bool Result { get; set; }
    }
}
