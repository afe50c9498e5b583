namespace Beltaro.LGPD.Service.Model
{
    /// <summary>
    /// Dados de conexão informados no gerenciador para listar os bancos de um servidor.
    /// </summary>
    public class ConexaoBancoModel
    {
        public string server { get; set; }
        public bool windowsAuthentication { get; set; }
        public string user { get; set; }
        public string password { get; set; }
    }
}
