/*
 * Reads the purpose catalogue LGPD_FINALIDADE and adds new purposes to it. The read turns each row
 * into an LgpdFinalidade, and the insert computes the next id from the table's current maximum
 * before writing. Failures are written through LogCustomRepository; the read then returns what it
 * has, while the insert rethrows.
 */
using Beltaro.LGPD.Service.DataAccess;
using Beltaro.LGPD.Service.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Beltaro.LGPD.Service.Repository
{
    public class LgpdFinalidadeRepository: BaseRepository
    {
        public List<LgpdFinalidade> CreateListLgpdFinalidade()
        {
            List<LgpdFinalidade> listLgpdFinalidades = new List<LgpdFinalidade>();
            SqlUtil sqlUtil = new SqlUtil();
            // If a row fails to parse, the rows added before it stay in the returned list, and the
            // error is logged with code 1010.
            try
            {
                DataTable finalidade = sqlUtil.ExecuteQueryCmd("select * from LGPD_FINALIDADE ");

                foreach (DataRow row in finalidade.Rows)
                {
                    LgpdFinalidade lgpdFinalidade = new LgpdFinalidade();
                    lgpdFinalidade.Codigo = row["CODIGO"].ToString();
                    lgpdFinalidade.Descricao = row["DESCRICAO"].ToString();
                    lgpdFinalidade.IdAmbiente = int.Parse(row["ID_AMBIENTE"].ToString());
                    lgpdFinalidade.IdFinalidade = int.Parse(row["ID_FINALIDADE"].ToString());
                    lgpdFinalidade.IdServer = row["ID_SERVER"].ToString();
                    // INATIVO must read as True or False; anything else throws and ends the loop.
                    lgpdFinalidade.Inativo = bool.Parse(row["INATIVO"].ToString());

                    listLgpdFinalidades.Add(lgpdFinalidade);
                }
            }
            catch (Exception e)
            {

                new LogCustomRepository(1010, e.Message, "CreateListLgpdFinalidade - " + e.InnerException, "0");
            }
            return listLgpdFinalidades;
        }
        public int InsertLgpdFinalidade(LgpdFinalidade lgpdFinalidade)
        {
            int id = 0;
            try
            {
                SqlUtil sqlUtil = new SqlUtil();

                // The next id is the largest id plus one; an empty table gives ISNULL(...,0) = 0,
                // so the first id is 1.
                DataTable finId = sqlUtil.ExecuteQueryCmd("select ISNULL(MAX(ID_FINALIDADE),0) as ID_FINALIDADE from LGPD_FINALIDADE ");

                foreach (DataRow row in finId.Rows)
                {
                    id = int.Parse(row["ID_FINALIDADE"].ToString()) + 1;
                }

                string sqlInsertFinalidade =
                    $"insert into LGPD_FINALIDADE (ID_FINALIDADE, ID_AMBIENTE,CODIGO, DESCRICAO, ID_SERVER, INATIVO, DATA_PARA_TRANSFERENCIA) " +
                    $"values ('{id}','{lgpdFinalidade.IdAmbiente}','{EscapeSql(lgpdFinalidade.Codigo)}','{EscapeSql(lgpdFinalidade.Descricao)}'," +
                    $"'{EscapeSql(lgpdFinalidade.IdServer)}','{lgpdFinalidade.Inativo}',getdate())";

                sqlUtil.ExecuteNonQueryCmd(sqlInsertFinalidade);
            }
            catch (Exception e)
            {
                new LogCustomRepository(1009, e.Message, "InsertLgpdFinalidade - " + e.InnerException, "0");
                // Thrown on, so the caller does not keep an id for a row that was not written.
                throw;
            }
            // Returns the id written, so the caller can link consent rows to the new purpose.
            return id;
        }
    }
}
