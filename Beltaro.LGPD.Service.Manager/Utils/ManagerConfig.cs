/*
 * Keeps the settings the manager edits for the service and moves them between these properties and
 * the service's configuration file. SetParametersSettings writes the appSettings keys, encrypting
 * server, database, user and password through ProtectedPassword. LoadParametersSetting reads the
 * same keys back and decrypts them into the same properties. SetParametersConnection rebuilds the
 * connection string from those properties, so they must be filled, by hand or by
 * LoadParametersSetting, before either write. GetListServerDB and GetListDatabaseDB query the
 * network and a server to offer choices, and GetListDatabaseDB also clears _DatabaseName.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Beltaro.LGPD.Service.Manager.Utils
{
    public class ManagerConfig
    {
        #region Objetos

        public string _ServiceName { get; set; }
        public string _ServiceAccount { get; set; }
        /// <summary>
        /// Configuration path that SetParametersConnection opens when it is given an empty
        /// pathServico.
        /// </summary>
        public string _Path { get; set; }
        public string _ServicePath { get; set; }
        public string _ServerDb { get; set; }
        /// <summary>
        /// Chooses integrated security over _UserDb and _PwdUserDb when the connection string is
        /// built, and is stored as "1" or "0" in windowsAuthentication.
        /// </summary>
        public bool _WindowsAuthentication { get; set; }
        public string _UserDb { get; set; }
        public string _PwdUserDb { get; set; }
        public string _DatabaseName { get; set; }
        public string _CodigoFilial { get; set; }
        public string _DataInicial { get; set; }
        public string _TimeProcess { get; set; }
        /// <summary>
        /// Static, so one value is shared by every ManagerConfig instance.
        /// </summary>
        public static string _AppDirectory { get; set; }
        public string _Branch { get; set; }
        public string _DescricaoFilial { get; set; }
        public string _TimeLog { get; set; }


        #endregion

        #region Métodos

        /// <summary>
        /// Definir os parâmetros do serviço. 
        /// </summary>
        public void SetParametersSettings(string pathServico = "")
        {
            // pathServico is passed to OpenExeConfiguration as the executable whose config is
            // opened, and it is also saved as directoryService. Any failure, I/O or not, leaves
            // this method as a plain Exception with a Portuguese prefix and the inner message, so
            // callers can't catch the original type.
            try
            {
                //Atualiza settings
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(pathServico);
                AppSettingsSection appSettings = configuration.AppSettings;

                if (appSettings == null)
                {
                    throw new Exception("Arquivo de configuração inválido");
                }

                // Each key must already exist in the file: the Settings indexer returns null for a
                // missing key, the assignment then throws, and the general error below is raised.
                appSettings.Settings["directoryService"].Value = pathServico;
                appSettings.Settings["serviceAccount"].Value = _ServiceAccount;
                appSettings.Settings["windowsAuthentication"].Value = this._WindowsAuthentication ? "1" : "0";
                appSettings.Settings["serverDB"].Value = ProtectedPassword.EncryptString(ProtectedPassword.ToSecureString(_ServerDb));
                appSettings.Settings["databaseDB"].Value = ProtectedPassword.EncryptString(ProtectedPassword.ToSecureString(_DatabaseName));

                // An empty user or password is stored as "" instead of being encrypted, and
                // LoadParametersSetting maps it back to "" without decrypting; this also keeps a
                // null out of ToSecureString, whose foreach would throw on it.
                if (string.IsNullOrEmpty(_UserDb))
                {
                    appSettings.Settings["userDB"].Value = "";
                }
                else
                {
                    appSettings.Settings["userDB"].Value = ProtectedPassword.EncryptString(ProtectedPassword.ToSecureString(_UserDb));
                }

                if (string.IsNullOrEmpty(_PwdUserDb))
                {
                    appSettings.Settings["pwdDB"].Value = "";
                }
                else
                {
                    appSettings.Settings["pwdDB"].Value = ProtectedPassword.EncryptString(ProtectedPassword.ToSecureString(_PwdUserDb));
                }

                // Full mode writes every property of the configuration, not only the modified
                // ones; RefreshSection makes this process re-read appSettings on its next
                // ConfigurationManager access.
                configuration.Save(ConfigurationSaveMode.Full);

                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (IOException ex)
            {
                throw new Exception("Não foi possível atualizar o arquivo de configurações: " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("Erro geral durante atualização do arquivo de configuração: " + ex.Message);
            }
        }

        /// <summary>
        /// Definir as configurações do serviço.
        /// </summary>
        public void SetParametersConnection(string pathServico = "")
        {
            try
            {
                //Atualiza connection string
                Configuration configuration;
                // Unlike SetParametersSettings, an empty pathServico falls back to _Path here.
                if (String.IsNullOrEmpty(pathServico))
                {
                    configuration = ConfigurationManager.OpenExeConfiguration(this._Path);
                }
                else
                {
                    configuration = ConfigurationManager.OpenExeConfiguration(pathServico);
                }

                ConnectionStringsSection connectionSection = configuration.ConnectionStrings;

                string conString = string.Empty;

                // ToList copies the entries first, because removing from the collection while
                // enumerating it directly would invalidate the enumerator; LocalSqlServer, the
                // entry defined by machine.config, is left alone.
                foreach (ConnectionStringSettings cs in configuration.ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>().ToList())
                {
                    if (cs.Name != "LocalSqlServer")
                    {
                        // Every other entry is removed, and the builder gives the same result for
                        // each one, so conString is set if at least one such entry existed; with
                        // none, the entry added below gets an empty string.
                        connectionSection.ConnectionStrings.Remove(cs.Name);

                        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

                        builder.DataSource = _ServerDb;
                        builder.InitialCatalog = _DatabaseName;

                        if (_WindowsAuthentication)
                        {
                            builder.IntegratedSecurity = true;
                        }
                        else
                        {
                            builder.UserID = _UserDb;
                            // The password is saved encrypted, as pwdDB is, and
                            // DataAccess.Util.LoadConnectionString decrypts it for the service.
                            builder.Password = string.IsNullOrEmpty(_PwdUserDb) ? "" : DataAccess.Util.EncryptString(DataAccess.Util.ToSecureString(_PwdUserDb));
                        }

                        // ConnectTimeout is in seconds: 6000 s is 100 minutes, against 60 s in
                        // GetListDatabaseDB.
                        builder.ConnectTimeout = 6000;

                        // ApplicationName is reported to SQL Server as the program name of the
                        // service's sessions.
                        builder.ApplicationName = _ServiceName;

                        // MARS lets one connection keep more than one open reader or command batch
                        // at a time.
                        builder.MultipleActiveResultSets = true;

                        // Without PersistSecurityInfo the password leaves the connection string
                        // once the connection opens.
                        builder.PersistSecurityInfo = false;

                        conString = builder.ToString();
                    }
                }

                // The string is always saved under the name "BeltaroLgpdService", whatever names
                // were removed above.
                ConnectionStringSettings remoteSettings = new ConnectionStringSettings("BeltaroLgpdService", conString);

                // If the file already held BeltaroLgpdService, the loop removed it, so Add does
                // not meet a duplicate name.
                connectionSection.ConnectionStrings.Add(remoteSettings);

                // Default Save writes only modified settings; RefreshSection makes later reads in
                // this process see the new string.
                configuration.Save();
                ConfigurationManager.RefreshSection("connectionStrings");
            }
            catch (IOException ex)
            {
                throw new Exception("Não foi possível atualizar o arquivo de configurações (Connection). Erro: " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("Erro geral durante atualização do arquivo de configuração (Connection). Erro: " + ex.Message);
            }
        }

        /// <summary>
        /// Reverses SetParametersSettings by reading windowsAuthentication, serverDB, databaseDB,
        /// userDB and pwdDB from the config at pathServico. directoryService and serviceAccount are
        /// not read, so _ServiceAccount keeps its current value. A missing key throws and is
        /// reported as the general error.
        /// </summary>
        public void LoadParametersSetting(string pathServico = "")
        {
            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(pathServico);
                AppSettingsSection appSettings = configuration.AppSettings;

                if (appSettings == null)
                {
                    throw new Exception("Arquivo de configuração inválido");
                }

                // Any value other than exactly "1", including "True", loads as false.
                _WindowsAuthentication = appSettings.Settings["windowsAuthentication"].Value == "1";

                // DecryptString returns an empty SecureString when a value can't be unprotected,
                // for example one written on another machine, so these fields come back as ""
                // instead of throwing.
                _ServerDb = ProtectedPassword.ToInsecureString(ProtectedPassword.DecryptString(appSettings.Settings["serverDB"].Value));
                _DatabaseName = ProtectedPassword.ToInsecureString(ProtectedPassword.DecryptString(appSettings.Settings["databaseDB"].Value));

                // An empty stored value skips decryption and loads as "", which matches how
                // SetParametersSettings writes an empty user or password.
                if (string.IsNullOrEmpty(appSettings.Settings["userDB"].Value))
                {
                    _UserDb = "";
                }
                else
                {
                    _UserDb = ProtectedPassword.ToInsecureString(ProtectedPassword.DecryptString(appSettings.Settings["userDB"].Value));
                }

                if (string.IsNullOrEmpty(appSettings.Settings["pwdDB"].Value ))
                {
                    _PwdUserDb = "";
                }
                else
                {
                    _PwdUserDb = ProtectedPassword.ToInsecureString(ProtectedPassword.DecryptString(appSettings.Settings["pwdDB"].Value));
                }

            }
            catch (IOException ex)
            {
                throw new Exception("Não foi possível atualizar o arquivo de configurações: " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("Erro geral durante atualização do arquivo de configuração: " + ex.Message);
            }
        }

        /// <summary>
        /// Obter lista de servidores da base de dados.
        /// </summary>
        public List<string> GetListServerDB()
        {
            List<string> ListServers = new List<string>();
            string Server = "";
            string instanceName = "";

            try
            {
                // GetDataSources asks the local network for visible SQL Server instances, so the
                // result depends on which servers answer and can be empty.
                DataTable servers = SqlDataSourceEnumerator.Instance.GetDataSources();

                foreach (DataRow row in servers.Rows)
                {
                    // Columns are scanned in table order: ServerName stores the host, and reaching
                    // InstanceName adds one entry and stops the scan of that row, so this relies
                    // on ServerName coming before InstanceName. Example: SRV01 with SQLEXPRESS
                    // gives "SRV01\SQLEXPRESS"; an empty or DBNull instance gives just "SRV01".
                    foreach (DataColumn dCol in servers.Columns)
                    {
                        if (dCol.ColumnName == "ServerName")
                        {
                            Server = (string)row[dCol];
                        }
                        if (dCol.ColumnName == "InstanceName")
                        {
                            instanceName = row[dCol].ToString();
                            ListServers.Add(string.Format("{0}{1}", Server, (instanceName == "" ? "" : string.Format("\\{0}", instanceName))));
                            break;
                        }
                    }
                }

                return ListServers;
            }
            catch
            {
                // Any error, such as a DBNull ServerName failing the string cast, returns the
                // entries gathered so far instead of throwing.
                return ListServers;
            }
        }

        /// <summary>
        /// Obter lista de bases a partir dos parâmetros enviados para conexão com o servidor de BD.
        /// </summary>
        /// <param name="connectionParameters"></param>
        public List<string> GetListDatabaseDB(Dictionary<int, string> connectionParameters)
        {
            // connectionParameters keys: 1 is "True" for Windows authentication (compared
            // case-sensitively, as bool.ToString writes it), 2 is the server, 3 the user and 4 the
            // password. A missing key throws KeyNotFoundException outside the try, and null values
            // become "".
            List<string> listDatabases = new List<string>();
            string conStrServerDB = "";
            // The chosen database is cleared as a side effect, so a later SetParametersSettings or
            // SetParametersConnection saves an empty database name unless _DatabaseName is set
            // again.
            _DatabaseName = string.Empty;

            SqlConnectionStringBuilder serverBuilder = new SqlConnectionStringBuilder();
            serverBuilder.DataSource = connectionParameters[2] ?? "";

            if (connectionParameters[1] == "True")
            {
                serverBuilder.IntegratedSecurity = true;
            }
            else
            {
                serverBuilder.UserID = connectionParameters[3] ?? "";
                serverBuilder.Password = connectionParameters[4] ?? "";
            }

            serverBuilder.ConnectTimeout = 60;
            conStrServerDB = serverBuilder.ToString();

            try
            {
                using (SqlConnection conn = new SqlConnection(conStrServerDB))
                {
                    conn.Open();
                    // GetSchema fills the table while the connection is open, so closing the
                    // connection before reading the rows loses nothing.
                    using (DataTable dataTable = conn.GetSchema("Databases"))
                    {
                        conn.Close();
                        foreach (DataRow row in dataTable.Rows)
                        {
                            // The four system databases are excluded by trimmed name, while the
                            // name that is added keeps its original spacing.
                            if (row["database_name"].ToString().Trim() != "master" &&
                                row["database_name"].ToString().Trim() != "model" &&
                                row["database_name"].ToString().Trim() != "msdb" &&
                                row["database_name"].ToString().Trim() != "tempdb")
                            listDatabases.Add(row["database_name"].ToString());
                        }
                    }
                }

                return listDatabases;
            }
            catch (SqlException ex)
            {
                // Only SqlException is rewrapped, keeping its message but not its type; other
                // errors propagate unchanged.
                throw new Exception(ex.Message);
            }
        }

        #endregion
    }
}
