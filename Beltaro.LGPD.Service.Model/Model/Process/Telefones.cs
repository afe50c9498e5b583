/*
 * One client phone: an integer type plus area code and number.
 */
namespace Beltaro.LGPD.Service.Model.Model.Process
{
    public class Telefones
    {
        public int TipoTelefone { get; set; }
        public string Ddd { get; set; }
        public string Telefone { get; set; }
    }
}
