/*
 * Loads a retail customer by CPF/CNPJ together with that customer's consent list, and writes
 * column changes back to clientes_varejo. The read copies columns into one ClientesVarejo and then
 * asks ClienteFinalidadeRepository for the consents. The update builds its SET list from
 * caller-given column names and values, quoting names through QuoteColumnName and escaping values
 * through EscapeSql.
 */
using Beltaro.LGPD.Service.DataAccess;
using Beltaro.LGPD.Service.Model.Model.Process;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Beltaro.LGPD.Service.Repository
{
    public class ClientesVarejoRepository:BaseRepository
    {
        /// <summary>
        /// With no matching row an empty ClientesVarejo is returned; with several rows each one
        /// overwrites the same object, so the last row wins.
        /// </summary>
        public ClientesVarejo CreateObjectClienteVarejo(string cpf)
        {
            var p = new ClientesVarejo();
            ClienteFinalidadeRepository clienteFinalidadeRepository = new ClienteFinalidadeRepository();
            SqlUtil sqlUtil = new SqlUtil();
            DataTable clientesVarejo = sqlUtil.ExecuteQueryCmd("select * from clientes_varejo where CPF_CGC = '" + EscapeSql(cpf) + "'");
            foreach (DataRow row in clientesVarejo.Rows)
            {
                p.CARTAO_AFINIDADE = row["CARTAO_AFINIDADE"] == null ? "" : row["CARTAO_AFINIDADE"].ToString();
                p.CODIGO_CLIENTE = row["CODIGO_CLIENTE"] == null ? "" : row["CODIGO_CLIENTE"].ToString();
                p.CPF_CGC = row["CPF_CGC"] == null ? "" : row["CPF_CGC"].ToString();
                p.CLIENTE_VAREJO = row["CLIENTE_VAREJO"] == null ? "" : row["CLIENTE_VAREJO"].ToString();
                p.RG_IE = row["RG_IE"] == null ? "" : row["RG_IE"].ToString().Trim();
                // An empty birthday falls back to "01/01/2001", which reads as 1 January 2001
                // whether the culture puts day or month first; a non-empty value is parsed with
                // the current culture.
                p.ANIVERSARIO = DateTime.Parse(string.IsNullOrEmpty(row["ANIVERSARIO"].ToString()) ? "01/01/2001" : row["ANIVERSARIO"].ToString());

                p.TIPO_VAREJO = row["TIPO_VAREJO"] == null ? "" : row["TIPO_VAREJO"].ToString();
                p.SEXO = row["SEXO"] == null ? "" : row["SEXO"].ToString();
                p.PROFISSAO = row["PROFISSAO"] == null ? "" : row["PROFISSAO"].ToString();
                p.DDD = row["DDD"] == null ? "" : row["DDD"].ToString();

                p.TELEFONE = row["TELEFONE"] == null ? "" : row["TELEFONE"].ToString();
                p.DDD_CELULAR = row["DDD_CELULAR"] == null ? "" : row["DDD_CELULAR"].ToString();

                p.CELULAR = row["CELULAR"] == null ? "" : row["CELULAR"].ToString();
                p.CEP = row["CEP"] == null ? "" : row["CEP"].ToString();

                p.ENDERECO = row["ENDERECO"] == null ? "" : row["ENDERECO"].ToString();
                p.NUMERO = row["NUMERO"] == null ? "" : row["NUMERO"].ToString().Trim();
                p.COMPLEMENTO = row["COMPLEMENTO"] == null ? "" : row["COMPLEMENTO"].ToString();

                p.BAIRRO = row["BAIRRO"] == null ? "" : row["BAIRRO"].ToString();
                p.CIDADE = row["CIDADE"] == null ? "" : row["CIDADE"].ToString();
                p.UF = row["UF"] == null ? "" : row["UF"].ToString();
                p.PAIS = row["PAIS"] == null ? "" : row["PAIS"].ToString();

                p.EMAIL = row["EMAIL"] == null ? "" : row["EMAIL"].ToString();

                // Consents are only fetched when a customer code was read, so an unmatched CPF
                // leaves Finalidades at its default.
                if (!string.IsNullOrEmpty(p.CODIGO_CLIENTE))
                {
                    p.Finalidades = clienteFinalidadeRepository.CreateObjectClienteFinalidade(p.CODIGO_CLIENTE);
                }


            }
            return p;
        }

        /// <summary>
        /// Sends one UPDATE for the customer; errors are rethrown, so true is returned only when
        /// the statement ran without throwing.
        /// </summary>
        public bool UpdateClientesVarejo(ClientesVarejo cliente, List<UpdateClientesVarejo> updateCliente)
        {
            bool retorno = false;
            try
            {
                SqlUtil sqlUtil = new SqlUtil();

                // Each update also refreshes DATA_PARA_TRANSFERENCIA; with an empty change list
                // only this column is set.
                string columnUpdate = $"DATA_PARA_TRANSFERENCIA = GETDATE() ,";

                foreach (var up in updateCliente)
                {
                    columnUpdate = columnUpdate + $" {QuoteColumnName(up.columnUpdate)}" + $"= '{EscapeSql(up.newValue?.ToString())}' ,";
                }

                // Drops the trailing comma left by the last appended pair, or by the fixed first
                // pair when the list is empty.
                columnUpdate = columnUpdate.Remove((columnUpdate.Length - 1));

                // The customer code is trimmed before matching; a null code throws here and is
                // rethrown by the catch below.
                sqlUtil.ExecuteNonQueryCmd($" update clientes_varejo set {columnUpdate}" + $" where codigo_cliente = '{EscapeSql(cliente.CODIGO_CLIENTE.Trim())}'");

                retorno = true;
            }
            catch (Exception ex)
            {
                // Thrown on, so the caller logs it and keeps the customer for a later run.
                throw;
            }
            return retorno;
        }

        /// <summary>
        /// Wraps a column name in brackets and doubles any ']', so NOME]X becomes [NOME]]X]; a null
        /// or blank name throws ArgumentException before any SQL runs.
        /// </summary>
        private static string QuoteColumnName(object columnName)
        {
            string name = columnName?.ToString()?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Nome de coluna inválido.");
            }
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
