/*
 * Gives two kinds of SQL Server access. EnumDatabases builds its own connection from server
 * details the user entered, checks that it can connect, and fills a WinForms combo box with
 * database names. ExecuteNonQueryCmd and ExecuteQueryCmd use a Connection only to read the
 * configured connection string, then open and dispose their own SqlConnection on each call. Errors
 * from these two methods are thrown again to the caller.
 */
using Beltaro.LGPD.Service.Model;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace Beltaro.LGPD.Service.DataAccess
{
    public class SqlUtil
    {
        /// <summary>
        /// Lists non-system databases into the combo box; on success the returned connection is
        /// still open and the caller must close it; when it cannot open it is returned unopened, and
        /// when the listing fails it is closed and the error thrown.
        /// </summary>
        public Tuple<bool, SqlConnection> EnumDatabases(ComboBox databaseCombo, ConexaoBancoModel dadoConexaoModel)
        {
            var sb = new SqlConnectionStringBuilder();
            sb.ApplicationName = "Beltaro.LGPD.Manager";
            sb.DataSource = dadoConexaoModel.server;
            // With IntegratedSecurity true, SQL Server uses the Windows identity, and the UserID
            // and Password set below are ignored.
            sb.IntegratedSecurity = dadoConexaoModel.windowsAuthentication;
            sb.UserID = dadoConexaoModel.user;
            sb.Password = dadoConexaoModel.password;

            SqlConnection conn = new SqlConnection(sb.ConnectionString);

            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                "Não foi possível listar os bancos de dados devido ao seguinte erro:" + "\r\n\r\n                " + ex.Message,
                "Atenção",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

                // The combo is cleared on failure too, so names from an earlier successful listing
                // do not stay on screen for a server that could not be reached.
                databaseCombo.Items.Clear();

                return  new Tuple<bool, SqlConnection>(false, conn);
            }

            databaseCombo.Items.Clear();


            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The first column of each row returned by this system procedure is read as a
                    // database name.
                    cmd.CommandText = "master.dbo.sp_MShasdbaccess";

                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {

                        while (dr.Read())
                        {
                                    // TrimEnd removes trailing spaces so that the names match the
                                    // cases below and show cleanly in the combo.
                                    var databaseName = dr.GetString(0).TrimEnd();
                                    switch (databaseName)
                                    {
                                        // These names are skipped by exact, case-sensitive
                                        // comparison, so a name such as "Master" would still be
                                        // listed.
                                        case "master":
                                        case "tempdb":
                                        case "model":
                                        case "msdb":
                                        case "pubs":
                                        break;

                                    default:
                                    databaseCombo.Items.Add(databaseName);
                                    break;
                                    }

                        }

                    }

                }
            }
            catch
            {
                // No connection reaches the caller when the listing fails, so it is closed here.
                conn.Close();
                throw;
            }

            // The connection is returned still open after the reader is disposed; the true flag
            // tells the caller that it has to close it.
            return new Tuple<bool, SqlConnection>(true, conn); 

        }

        /// <summary>
        /// Runs a statement on a fresh connection built from the configured connection string. The
        /// result is true once ExecuteNonQuery completes. Any failure is thrown again, so false is
        /// never actually returned. With no parameters passed, AddRange adds nothing.
        /// </summary>
        public Boolean ExecuteNonQueryCmd(string cmdSql, params SqlParameter[] parameters)
        {
            Boolean result = false;

            SqlCommand cmd = new SqlCommand();
            // This Connection is used only for its connectionString; its own SqlConnection is
            // never opened here.
            Connection con = new Connection();

            try
            {
                using (SqlConnection c = new SqlConnection(con.connectionString))
                {
                    c.Open();

                    cmd.Connection = c;
                    cmd.CommandText = cmdSql;
                    cmd.Parameters.AddRange(parameters);
                    cmd.ExecuteNonQuery();

                    result = true;

                }
            }


            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Runs the SQL text on a fresh connection built from the configured connection string and
        /// loads the rows of the first result set into a new DataTable. A query that returns no
        /// rows gives an empty table with its columns.
        /// </summary>
        public DataTable ExecuteQueryCmd(string cmdSql)
        {

            Connection con = new Connection();
            DataTable dt = new DataTable();

            try
            {
                using (SqlConnection c = new SqlConnection(con.connectionString))
                {
                    c.Open();

                    using (SqlDataAdapter da = new SqlDataAdapter(cmdSql, c))
                    {
                        // Fill reads through the connection that is already open; it is disposed
                        // when the outer using block ends.
                        da.Fill(dt);
                    };
                }
            }


            catch (Exception ex)
            {
                throw ex;
            }


            return dt;
        }
    }
}
