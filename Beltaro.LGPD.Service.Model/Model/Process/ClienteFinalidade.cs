using System;

namespace Beltaro.LGPD.Service.Model.Model.Process
{
    /// <summary>
    /// Uma linha de CLIENTE_VAR_FINALIDADE com o código e o ambiente da finalidade.
    /// </summary>
    public class ClienteFinalidade
    {
        public string CodigoCliente { get; set; }
        public int IdFinalidade { get; set; }
        public string CodigoFinalidade { get; set; }
        public int IdAmbiente { get; set; }
        public bool Consentido { get; set; }
        public bool TermoVinculado { get; set; }
        public bool TermoVisualizado { get; set; }
        public DateTime DataHora { get; set; }
    }
}
