namespace Beltaro.LGPD.Service.Model.Model.Process
{
    /// <summary>
    /// Rede de contato do cliente; o endereço da primeira é o e-mail.
    /// </summary>
    public class Redes
    {
        public string Endereco { get; set; }
    }
}
