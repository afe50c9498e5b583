/*
 * Reads the service's connection string from the manager executable's config file, which it finds
 * by swapping this DLL's file name for the executable's in this assembly's own path, and puts it
 * on one SqlConnection held for the instance's lifetime. Open opens that connection if it is
 * closed, and Close closes it if it is open, so callers of one instance share the same connection.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;

namespace Beltaro.LGPD.Service.DataAccess
{
    public class Connection
    {
        #region Properties

        private string _connectionString;
        public string connectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        #endregion

        private SqlConnection con = new SqlConnection();

        #region Constructors
        public Connection()
        {
            Util util = new Util();

            // If this assembly's location does not contain the DLL file name, Replace leaves the
            // path unchanged and the config for the DLL path itself is requested instead.
            string pathServico = Assembly.GetExecutingAssembly()
                .Location.Replace("Beltaro.LGPD.Service.DataAccess.dll", "Beltaro.LGPD.Service.Manager.exe");

            connectionString = util.LoadConnectionString(pathServico);
            con.ConnectionString = connectionString;
        }
        #endregion




        #region Methods

        /// <summary>
        /// Open failures are thrown to the caller with their own error.
        /// </summary>
        public SqlConnection Open()
        {
            try
            {
                // Only a Closed connection is opened, so repeated calls return the same open
                // connection, and a connection in any other state is returned as it is.
                if (con.State == System.Data.ConnectionState.Closed)
                {
                    con.Open();
                }
            }
            catch (Exception)
            {
                throw;
            }

            return this.con;
        }

        public void Close()
        {
            // Close acts only in the Open state, so calling it on an already closed connection
            // does nothing.
            if (con.State == System.Data.ConnectionState.Open)
            {
                con.Close();
            }
        }

        #endregion


    }
}
