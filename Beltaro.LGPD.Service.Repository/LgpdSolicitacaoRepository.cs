/*
 * Manages LGPD requests in LGPD_SOLICITACAO for one environment. A new request is inserted with
 * every status id set to 1; the existence check counts requests in status 1 or 2 for a document.
 * The return path reads requests in status 2 with their result message, and then moves each
 * answered one to status 3 with a finish date. Insert failures are logged and rethrown, while
 * update failures are logged and reported as false.
 */
using Beltaro.LGPD.Service.DataAccess;
using Beltaro.LGPD.Service.Model.Model.Process;
using System;
using System.Collections.Generic;
using System.Data;

namespace Beltaro.LGPD.Service.Repository
{
    public class LgpdSolicitacaoRepository: BaseRepository
    {
        public bool InsertClienteSolicitacao(ClientesVarejo clienteDb, Cliente cliente, string acao, int idAmbiente)
        {
            try
            {
                SqlUtil sqlUtil = new SqlUtil();

                // The requesting system is fixed as 'RESHOP', origin and document type ids are 1,
                // and the processing and requester-finish dates start as NULL.
                string sqlInsertSolicitacao =
                    $"insert into LGPD_SOLICITACAO(TIPO_SOLICITACAO, DOCUMENTO, SISTEMA_SOLICITANTE, ID_AMBIENTE,ID_LGPD_ORIGEM_SOLICITACAO, ID_LGPD_TIPO_DOCUMENTO, " +
                    $"ID_LGPD_STATUS_PROCESSAMENTO, ID_LGPD_STATUS_SOLICITACAO, DATA_SOLICITACAO, DATA_PROCESSAMENTO, DATA_FINALIZACAO_REQUERENTE) " +
                    $"values ('{EscapeSql(acao)}', '{EscapeSql(cliente.Documento)}', 'RESHOP', '{idAmbiente}','1', '1', '1', '1', GETDATE(), NULL, NULL)";

                sqlUtil.ExecuteNonQueryCmd(sqlInsertSolicitacao);
            }
            catch (Exception e)
            {

                // The constructor itself writes the log entry, code 1007, before the exception is
                // passed on.
                new LogCustomRepository(1007, e.Message, "InsertClienteSolicitacao - " + e.InnerException, "0");
                // Thrown on, so the caller keeps the customer for a later run.
                throw;
            }
            return true;
        }
        public bool SelectClienteSolicitacao(ClientesVarejo clienteDb, Cliente cliente, int idAmbiente)
        {
            SqlUtil sqlUtil = new SqlUtil();

            // Counts requests for the document in this environment whose request status is 1 or 2;
            // a document whose only request is in status 3 counts 0 and gives false.
            DataTable solicitacoesExistentes = sqlUtil.ExecuteQueryCmd("SELECT COUNT(*) AS REGISTROS FROM LGPD_SOLICITACAO WHERE DOCUMENTO = '" + EscapeSql(cliente.Documento) + "' " +
               $"AND ID_AMBIENTE = '{idAmbiente}' " +
               $"AND ID_LGPD_STATUS_SOLICITACAO IN (1,2)");
            int existeSolicitacao = 0;
            // COUNT(*) yields exactly one row, so the loop sets the number once.
            foreach (DataRow row in solicitacoesExistentes.Rows)
            {
                existeSolicitacao = int.Parse(row["REGISTROS"].ToString());
            }
            return existeSolicitacao > 0;
        }
        public List<ReturnSolicitationClient> SelectClienteSolicitacaoReturn(int idAmbiente)
        {
            SqlUtil sqlUtil = new SqlUtil();
            var result = new List<ReturnSolicitationClient>();
            // The CASE turns processing status 2 into 1 and every other status into 0, which is
            // then read as true or false; the inner join leaves out requests with no matching
            // message row.
            string query = "SELECT DOCUMENTO, B.MSG_RESULTADO, CASE  WHEN ID_LGPD_STATUS_PROCESSAMENTO = 2 THEN 1 ELSE 0 END AS ID_LGPD_STATUS_PROCESSAMENTO FROM LGPD_SOLICITACAO AS A JOIN LGPD_MSG_RESULTADO AS B ON A.ID_LGPD_MSG_RESULTADO = B.ID_LGPD_MSG_RESULTADO " +
                $"WHERE ID_AMBIENTE = '{idAmbiente}' AND ID_LGPD_STATUS_SOLICITACAO = 2";

            DataTable solicitacoesExistentes = sqlUtil.ExecuteQueryCmd(query);

            foreach (DataRow row in solicitacoesExistentes.Rows)
            {
                result.Add(new ReturnSolicitationClient
                {
                    Document = row["DOCUMENTO"] == null ? "" : row["DOCUMENTO"].ToString(),
                    Anonymzation = Convert.ToBoolean(Convert.ToInt32(row["ID_LGPD_STATUS_PROCESSAMENTO"])),
                    Reason = row["MSG_RESULTADO"] == null ? "" : row["MSG_RESULTADO"].ToString(),
                });
            }
            return result;
        }
        public bool UpdateClienteSolicitacaoReturn(ReturnSolicitationClient dados, int idAmbiente)
        {
            new LgpdSolicitacaoRepository().SelectClienteSolicitacaoReturn(idAmbiente);

            try
            {

                SqlUtil sqlUtil = new SqlUtil();
                // Only rows still in status 2 for this document and environment move to status 3,
                // so a repeated call changes nothing further.
                string query =
                $"UPDATE LGPD_SOLICITACAO SET DATA_FINALIZACAO_REQUERENTE = GETDATE(), ID_LGPD_STATUS_SOLICITACAO = 3, DOCUMENTO = '{EscapeSql(dados.Document)}' " +
                $"WHERE DOCUMENTO = '{EscapeSql(dados.Document)}' AND ID_AMBIENTE = '{idAmbiente}' AND ID_LGPD_STATUS_SOLICITACAO = 2 ";

                sqlUtil.ExecuteNonQueryCmd(query);

            }
            catch (Exception ex)
            {
                // Unlike the insert, a failure here is logged with code 1005 and reported as false
                // instead of thrown.
                new LogCustomRepository(1005, ex.Message, "UpdateClienteSolicitacaoReturn - " + ex.InnerException, "0");
                return false;
            }

            return true;
        }
    }
}
