/*
 * Holds one active environment: its endpoint, credentials, client and product, sync interval and
 * last run. UltimaExecucao defaults to 1 January 1900, a date far in the past, for an environment
 * that has not run yet.
 */
using System;

namespace Beltaro.LGPD.Service.Model
{
    /// <summary>
    /// Uma linha ativa de RESHOP_AMBIENTE.
    /// </summary>
    public class ReshopEnvironment
    {
        public int IdAmbiente { get; set; }
        public string Descricao { get; set; }
        public string UrlBase { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string ClientId { get; set; }
        public string Product { get; set; }
        public int IntervaloSync { get; set; }
        public DateTime UltimaExecucao { get; set; } = new DateTime(1900, 1, 1);
    }
}
