/*
 * Holds one client address, every field a string, so the postal code and house number keep their
 * leading zeros and any non-digit characters.
 */
namespace Beltaro.LGPD.Service.Model.Model.Process
{
    public class Enderecos
    {
        public string Cep { get; set; }
        public string Endereco { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public string Cidade { get; set; }
        public string Uf { get; set; }
        public string Pais { get; set; }
    }
}
