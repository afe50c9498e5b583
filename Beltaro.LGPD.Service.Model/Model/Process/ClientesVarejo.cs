/*
 * Holds one retail-client row with every contact field as a string, which keeps the leading zeros
 * of codes, phones and postal codes. ANIVERSARIO is a non-nullable DateTime, and SEXO is a string
 * here although Cliente uses an integer. Finalidades starts as an empty list, so consent rows can
 * be added without a null check.
 */
using System;
using System.Collections.Generic;

namespace Beltaro.LGPD.Service.Model.Model.Process
{
    /// <summary>
    /// Uma linha de CLIENTES_VAREJO com os consentimentos do cliente.
    /// </summary>
    public class ClientesVarejo
    {
        public string CODIGO_CLIENTE { get; set; }
        public string CPF_CGC { get; set; }
        public string CLIENTE_VAREJO { get; set; }
        public string RG_IE { get; set; }
        public string CARTAO_AFINIDADE { get; set; }
        public DateTime ANIVERSARIO { get; set; }
        public string TIPO_VAREJO { get; set; }
        public string SEXO { get; set; }
        public string PROFISSAO { get; set; }
        public string DDD { get; set; }
        public string TELEFONE { get; set; }
        public string DDD_CELULAR { get; set; }
        public string CELULAR { get; set; }
        public string CEP { get; set; }
        public string ENDERECO { get; set; }
        public string NUMERO { get; set; }
        public string COMPLEMENTO { get; set; }
        public string BAIRRO { get; set; }
        public string CIDADE { get; set; }
        public string UF { get; set; }
        public string PAIS { get; set; }
        public string EMAIL { get; set; }
        public List<ClienteFinalidade> Finalidades { get; set; } = new List<ClienteFinalidade>();
    }
}
