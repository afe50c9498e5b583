namespace Beltaro.LGPD.Service.Model.Model.Process
{
    /// <summary>
    /// Documento de uma solicitação já processada, devolvido à plataforma.
    /// </summary>
    public class ReturnSolicitationClient
    {
        public string Document { get; set; }
        public bool Anonymzation { get; set; }
        public string Reason { get; set; }
    }
}
