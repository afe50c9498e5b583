/*
 * Request body that pairs a client id with a list of ReturnSolicitationClient entries, and holds
 * no logic.
 */
using System.Collections.Generic;
using Beltaro.LGPD.Service.Model.Model.Process;

namespace Beltaro.LGPD.Service.ApplicationService
{
    public class ConfirmAnonymizationPost
    {
        public string ClientId { get; set; }
        public List<ReturnSolicitationClient> Documents { get; set; }
    }
}
