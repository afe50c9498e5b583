/*
 * Holds one client as it comes in a sync package, with arrays of phones, addresses, contact
 * networks and purpose consents. The arrays stay null until assigned. DataNascimento is a
 * non-nullable DateTime and Sexo is an integer.
 */
using System;

namespace Beltaro.LGPD.Service.Model.Model.Process
{
    /// <summary>
    /// Cliente de um pacote de sincronização.
    /// </summary>
    public class Cliente
    {
        public string Documento { get; set; }
        public string Documento2 { get; set; }
        public string Nome { get; set; }
        public string NumeroFidelidade { get; set; }
        public DateTime DataNascimento { get; set; }
        public string Categoria { get; set; }
        public int Sexo { get; set; }
        public string Profissao { get; set; }
        public bool Anonimizado { get; set; }
        public bool Excluido { get; set; }
        public Telefones[] Telefones { get; set; }
        public Enderecos[] Enderecos { get; set; }
        public Redes[] Redes { get; set; }
        public Finalidade[] Finalidades { get; set; }
    }
}
