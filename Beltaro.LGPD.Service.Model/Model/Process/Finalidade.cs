using System;

namespace Beltaro.LGPD.Service.Model.Model.Process
{
    /// <summary>
    /// Consentimento do cliente para uma finalidade, como vem no pacote.
    /// </summary>
    public class Finalidade
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public bool Permitido { get; set; }
        public bool TermoVinculado { get; set; }
        public bool TermoVisualizado { get; set; }
        public DateTime? DataHora { get; set; }
    }
}
