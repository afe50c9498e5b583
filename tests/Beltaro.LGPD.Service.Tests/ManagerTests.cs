/*
 * Checks the manager window's configuration path against a copy of the Manager exe. ManagerConfig
 * writes the settings and the connection string, and ManagerConfig and DataAccess.Util read them
 * back. SqlUtil fills a ComboBox from the SQL server that the shared StandIns fixture started, and
 * GetListServerDB is called where no server answers.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Beltaro.LGPD.Service.DataAccess;
using Beltaro.LGPD.Service.Manager.Utils;
using Beltaro.LGPD.Service.Model;
using Xunit;

namespace Beltaro.LGPD.Service.Tests
{
    /// <summary>What the manager window does on open, list and save, through the classes that the window joins.</summary>
    [Collection("stand-ins")]
    public class ManagerTests
    {
        private readonly StandIns _s;

        public ManagerTests(StandIns standIns)
        {
            _s = standIns;
        }

        [Fact]
        public void Saved_settings_are_encrypted_and_read_back_by_the_window_and_the_service()
        {
            // Works on a private copy of the exe and its .config in a fresh temp folder, so saving
            // here never touches the config that StandIns pointed at its SQL server, which the
            // other tests rely on.
            var dir = Path.Combine(Path.GetTempPath(), "lgpd-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var exe = Path.Combine(dir, "Beltaro.LGPD.Service.Manager.exe");
            File.Copy(StandIns.ManagerExe, exe);
            File.Copy(StandIns.ManagerExe + ".config", exe + ".config");
            var saved = new ManagerConfig { _ServiceName = "Beltaro.LGPD.Service", _ServerDb = "127.0.0.1,1433", _DatabaseName = "lgpd", _WindowsAuthentication = true, _UserDb = "", _PwdUserDb = "" };
            // Save writes both the app settings and the connection string. It runs twice so the
            // test can see that switching from Windows to SQL authentication rewrites every value.
            void Save()
            {
                saved.SetParametersSettings(exe);
                saved.SetParametersConnection(exe);
            }

            Save();
            var settings = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings;
            // With Windows authentication the flag is stored as 1 and the user and password stay
            // empty, so the joined text is "1" and two spaces. The connection string read back
            // must use integrated security.
            Assert.Equal("1  ", settings["windowsAuthentication"].Value + " " + settings["userDB"].Value + " " + settings["pwdDB"].Value);
            Assert.True(new SqlConnectionStringBuilder(new DataAccess.Util().LoadConnectionString(exe)).IntegratedSecurity);

            saved._WindowsAuthentication = false;
            saved._UserDb = "sa";
            saved._PwdUserDb = "Senha#1";
            Save();

            settings = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings;
            // Each of these four settings must be non-empty and must not contain its plain value.
            // The raw-file check below also catches the password appearing anywhere else in the
            // config.
            foreach (var (key, plain) in new[] { ("serverDB", "127.0.0.1,1433"), ("databaseDB", "lgpd"), ("userDB", "sa"), ("pwdDB", "Senha#1") })
                Assert.False(settings[key].Value == "" || settings[key].Value.Contains(plain), key + " não está cifrado");
            Assert.DoesNotContain("Senha#1", File.ReadAllText(exe + ".config"));
            // A fresh ManagerConfig reading the same exe must decrypt every value back to what was
            // saved. The connection string must carry the SQL login with PersistSecurityInfo off.
            var loaded = new ManagerConfig();
            loaded.LoadParametersSetting(exe);
            Assert.Equal((false, "127.0.0.1,1433", "lgpd", "sa", "Senha#1"), (loaded._WindowsAuthentication, loaded._ServerDb, loaded._DatabaseName, loaded._UserDb, loaded._PwdUserDb));
            var connection = new SqlConnectionStringBuilder(new DataAccess.Util().LoadConnectionString(exe));
            Assert.Equal(("127.0.0.1,1433", "lgpd", "sa", "Senha#1", false), (connection.DataSource, connection.InitialCatalog, connection.UserID, connection.Password, connection.PersistSecurityInfo));
        }

        [Fact]
        public void The_database_list_holds_the_servers_databases_without_the_system_ones()
        {
            // The combo starts with an item from another server, so the result shows that old
            // entries are dropped. The fresh schema creates only lgpd, so it is the single name
            // left once system databases are left out.
            var combo = new ComboBox();
            combo.Items.Add("de outro servidor");

            var result = new SqlUtil().EnumDatabases(combo, new ConexaoBancoModel { server = "127.0.0.1," + _s.SqlPort, user = "sa", password = StandIns.SqlPassword });
            // Item2 is closed at once, since the test only uses the success flag and the combo
            // contents.
            result.Item2.Close();

            Assert.True(result.Item1);
            Assert.Equal(new[] { "lgpd" }, combo.Items.Cast<string>());
        }

        [Fact]
        public void The_server_list_is_empty_where_no_server_answers()
        {
            // Where no server answers the enumeration, the list must come back empty rather than
            // throwing.
            Assert.Empty(new ManagerConfig().GetListServerDB());
        }
    }
}
