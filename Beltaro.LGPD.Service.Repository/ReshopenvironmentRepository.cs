/*
 * Reads the active ReShop environments and stores a client id returned by synchronisation. Only
 * rows with INATIVO = 0 are loaded, each getting a last-run value of 1900-01-01 and the product
 * name BeltaroERP set in code. The update writes the sync package's ClientId to the environment's
 * row and reports the outcome as a boolean.
 */
using Beltaro.LGPD.Service.DataAccess;
using Beltaro.LGPD.Service.Model;
using Beltaro.LGPD.Service.Model.Model.Response;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Beltaro.LGPD.Service.Repository
{
    public class ReshopenvironmentRepository: BaseRepository
    {

        public List<ReshopEnvironment> CreateObjectReshopenvironment()
        {
            var environments = new List<ReshopEnvironment>();
            var sqlUtil = new SqlUtil();
            DataTable ambientes = sqlUtil.ExecuteQueryCmd(" select * from RESHOP_AMBIENTE WHERE INATIVO = 0 ");

            foreach (DataRow row in ambientes.Rows)
            {
                var environment = new ReshopEnvironment();
                // A NULL column gives DBNull, whose ToString is an empty string, so these text
                // fields come back empty and not null.
                environment.ClientId = row["CLIENT_ID"]?.ToString();
                environment.Descricao = row["DESCRICAO"]?.ToString();
                environment.IdAmbiente = int.Parse(row["ID_AMBIENTE"].ToString());
                environment.IntervaloSync = int.Parse(row["INTERVALO_SYNC"].ToString());
                environment.Senha = row["SENHA"]?.ToString();
                environment.UrlBase = row["URL_BASE"]?.ToString();
                environment.Usuario = row["USUARIO"]?.ToString();
                // The last run is not read from the table; every loaded environment starts at
                // 1900-01-01.
                environment.UltimaExecucao = DateTime.Parse("1900-01-01");
                environment.Product = "BeltaroERP";
                environments.Add(environment);
            }

            return environments;
        }

        public bool UpdateReshopenvironment(ReshopEnvironment environment, SyncPackage syncPackage)
        {
            bool retorno = false;
            try
            {
                SqlUtil sqlUtil = new SqlUtil();

                // Any exception is swallowed, leaving retorno false; true means the command call
                // returned.
                sqlUtil.ExecuteNonQueryCmd($" update RESHOP_AMBIENTE set Client_ID = '{EscapeSql(syncPackage.ClientId)}' where ID_AMBIENTE = '{environment.IdAmbiente}'");
                retorno = true;
            }
            catch (Exception ex)
            {
            }
            return retorno;
        }

    }
}
