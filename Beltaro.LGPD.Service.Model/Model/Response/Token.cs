using System;
using Newtonsoft.Json;

namespace Beltaro.LGPD.Service.Model.Model.Response
{
    /// <summary>
    /// Resposta do login (password grant) e o ambiente a que pertence.
    /// </summary>
    public class Token
    {
        public string access_token { get; set; }
        public int idAmbiente { get; set; }

        [JsonProperty(".expires")]
        public DateTime ExpiresDateTime { get; set; }
    }
}
