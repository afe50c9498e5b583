/*
 * Reads and writes a customer's consent rows in CLIENTE_VAR_FINALIDADE. The read joins each row to
 * LGPD_FINALIDADE to add the purpose code and environment id. The insert and update write flags as
 * 1 or 0, stamp DATA_PARA_TRANSFERENCIA with the server clock, and pass DATA_HORA as a parameter
 * so a missing date is stored as NULL. Each method opens its own SqlUtil, so no state is shared
 * between calls.
 */
using Beltaro.LGPD.Service.DataAccess;
using Beltaro.LGPD.Service.Model.Model.Process;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Beltaro.LGPD.Service.Repository
{
    public class ClienteFinalidadeRepository:BaseRepository
    {
        public List<ClienteFinalidade> CreateObjectClienteFinalidade(string codigoCliente)
        {
            var listFinalidade = new List<ClienteFinalidade>();
            SqlUtil sqlUtil = new SqlUtil();
            // ID_FINALIDADE is taken from the consent side of the join; the customer code is
            // quote-escaped before being placed in the literal.
            DataTable finalidades = sqlUtil.ExecuteQueryCmd($" SELECT CODIGO_CLIENTE, CONSENTIDO, CLIENTE.ID_FINALIDADE, FINALIDADE.CODIGO, FINALIDADE.ID_AMBIENTE, "
                                                       + " CLIENTE.TERMO_VINCULADO, CLIENTE.TERMO_VISUALIZADO, CLIENTE.DATA_HORA "
                                                       + " FROM CLIENTE_VAR_FINALIDADE CLIENTE JOIN LGPD_FINALIDADE FINALIDADE "
                                                       + " ON CLIENTE.ID_FINALIDADE = FINALIDADE.ID_FINALIDADE "
                                                       + $" WHERE CLIENTE.CODIGO_CLIENTE = '{EscapeSql(codigoCliente)}'");

            // A customer with no consent rows gets an empty list, not null.
            foreach (DataRow row in finalidades.Rows)
            {
                ClienteFinalidade cliFin = new ClienteFinalidade();
                cliFin.CodigoCliente = row["CODIGO_CLIENTE"].ToString();
                // The flag columns are parsed from their text form; a NULL gives an empty string,
                // which bool.Parse rejects, ending the read with an exception.
                cliFin.Consentido = bool.Parse(row["CONSENTIDO"].ToString());
                cliFin.IdAmbiente = int.Parse(row["ID_AMBIENTE"].ToString());
                cliFin.CodigoFinalidade = row["CODIGO"].ToString();
                cliFin.IdFinalidade = int.Parse(row["ID_FINALIDADE"].ToString());
                cliFin.TermoVinculado = bool.Parse(row["TERMO_VINCULADO"].ToString());
                cliFin.TermoVisualizado = bool.Parse(row["TERMO_VISUALIZADO"].ToString());
                // A consent saved without a date has DATA_HORA NULL and keeps the default DataHora.
                if (row["DATA_HORA"] != DBNull.Value)
                    cliFin.DataHora = DateTime.Parse(row["DATA_HORA"].ToString());
                listFinalidade.Add(cliFin);
            }
            return listFinalidade;
        }
        /// <summary>
        /// Writes one consent row for the customer and purpose id; true is returned once the
        /// command call returns.
        /// </summary>
        public bool InsertClienteFinalidade(Finalidade finalidade, ClientesVarejo clientesVarejo, int id)
        {
            SqlUtil sqlUtil = new SqlUtil();

            var consentido = finalidade.Permitido ? 1 : 0;
            var termoVinculado = finalidade.TermoVinculado ? 1 : 0;
            var termoVisualizado = finalidade.TermoVisualizado ? 1 : 0;
            DateTime? dataHora = finalidade.DataHora;

            string sqlCliVarFin =
                $"insert into CLIENTE_VAR_FINALIDADE(CODIGO_CLIENTE, ID_FINALIDADE, CONSENTIDO, DATA_PARA_TRANSFERENCIA, TERMO_VINCULADO, TERMO_VISUALIZADO, DATA_HORA) " +
                $"values ('{EscapeSql(clientesVarejo.CODIGO_CLIENTE)}','{id}','{consentido}',getdate(),'{termoVinculado}','{termoVisualizado}',@DATA_HORA) ";
            // The cast to object is needed because a null DateTime? boxes to null, so ?? can then
            // swap in DBNull.Value; e.g. DataHora null sends SQL NULL, and a set DataHora sends
            // that value.
            sqlUtil.ExecuteNonQueryCmd(sqlCliVarFin, new SqlParameter("@DATA_HORA", (object)dataHora ?? DBNull.Value));
            return true;
        }
        public void UpdateClienteFinalidade(Finalidade finalidade, ClientesVarejo clientesVarejo, int id)
        {
            SqlUtil sqlUtil = new SqlUtil();
            var consentido = finalidade.Permitido ? 1 : 0;
            var termoVinculado = finalidade.TermoVinculado ? 1 : 0;
            var termoVisualizado = finalidade.TermoVisualizado ? 1 : 0;
            DateTime? dataHora = finalidade.DataHora;
            // Matches rows by customer code and purpose id; the flags are interpolated as the
            // numbers 1 or 0, without quotes.
            sqlUtil.ExecuteNonQueryCmd($" update cliente_var_finalidade set consentido = {consentido}, "
                                        + "data_para_transferencia = getdate(), "
                                        + $" TERMO_VINCULADO = {termoVinculado}, TERMO_VISUALIZADO = {termoVisualizado} ,DATA_HORA = @DATA_HORA "
                                        + $" where codigo_cliente = '{EscapeSql(clientesVarejo.CODIGO_CLIENTE)}' AND id_finalidade = {id}",
                                        new SqlParameter("@DATA_HORA", (object)dataHora ?? DBNull.Value));
        }
        public bool InativaClienteFinalidade(Finalidade finalidade, ClientesVarejo clientesVarejo, int id)
        {
            SqlUtil sqlUtil = new SqlUtil();

            // Only INATIVO is changed; the customer code goes in as a parameter and the purpose id
            // as an interpolated integer.
            string query = $" Update cliente_var_finalidade set INATIVO = 1 where ID_FINALIDADE = {id}  " + "AND CODIGO_CLIENTE = @CODIGO_CLIENTE";
            sqlUtil.ExecuteNonQueryCmd(query, new SqlParameter("@CODIGO_CLIENTE", clientesVarejo.CODIGO_CLIENTE));
            return true;
        }
    }
}
