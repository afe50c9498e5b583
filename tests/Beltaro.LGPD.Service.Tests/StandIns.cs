/*
 * Builds the shared setup for the test classes: xUnit creates one StandIns for the collection. It
 * starts two Python scripts under stubs/ on free loopback ports, one serving SQL Server with a
 * database built from schema.sql and one serving the platform from a packages folder. It then
 * writes that SQL connection string into the Manager exe's config in BinDir, so code reading that
 * config reaches the same database as the helpers here. The helpers seed rows and package files,
 * poll for results and break a table for a while. Dispose kills both processes and deletes the
 * temp work folder.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Beltaro.LGPD.Service.DataAccess;
using Newtonsoft.Json;
using Xunit;

namespace Beltaro.LGPD.Service.Tests
{
    /// <summary>
    /// Ties the collection name on the test classes to this fixture, so all of them share one
    /// instance and none of them run in parallel.
    /// </summary>
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// Starts the SQL Server and platform stand-ins of stubs/ on free ports, with a fresh database
    /// from the schema, and points the Manager exe's config in the test output at the SQL one.
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// These values are shared with the tests, for example ClientId is compared against the
        /// CLIENT_ID that the service stores.
        /// </summary>
        public const string SqlPassword = "Senha#1", PlatformUser = "lgpd", PlatformPassword = "Plataforma#1", ClientId = "CLI-1";
        /// <summary>
        /// BinDir is the test output folder. The service's work folders and its daily text log are
        /// also found there.
        /// </summary>
        public static readonly string BinDir = Path.GetDirectoryName(typeof(StandIns).Assembly.Location);
        public static readonly string ManagerExe = Path.Combine(BinDir, "Beltaro.LGPD.Service.Manager.exe");
        public readonly int SqlPort, PlatformPort;
        public readonly string PackagesDir;
        private readonly string _work;
        private readonly Process _sql, _platform;

        public StandIns()
        {
            // Walks up from BinDir to the first folder that holds stubs/, and finds the scripts
            // and the schema from there.
            var root = BinDir;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            // Each fixture gets its own temp folder, holding the database files and the platform's
            // packages.
            var work = _work = Path.Combine(Path.GetTempPath(), "lgpd-tests-" + Guid.NewGuid().ToString("N"));
            PackagesDir = Path.Combine(work, "packages");
            // Each port is picked just before its server starts, and Start does not return until
            // that port accepts connections.
            SqlPort = FreePort();
            _sql = Start(Path.Combine(root, "stubs/sqlserver/tds_server.py"), $"--port {SqlPort} --data \"{work}/db\" --user sa --password {SqlPassword} --create \"lgpd={root}/Beltaro.LGPD.Service.Repository/sql/schema.sql\"", SqlPort);
            PlatformPort = FreePort();
            _platform = Start(Path.Combine(root, "stubs/platform/platform_server.py"), $"--port {PlatformPort} --user {PlatformUser} --password {PlatformPassword} --client-id {ClientId} --packages \"{PackagesDir}\"", PlatformPort);

            // Overwrites the BeltaroLgpdService connection string in the exe's config so code that
            // reads it talks to this SQL server.
            var config = ConfigurationManager.OpenExeConfiguration(ManagerExe);
            config.ConnectionStrings.ConnectionStrings["BeltaroLgpdService"].ConnectionString = ConnectionString;
            config.Save();
        }

        public string ConnectionString => $"Data Source=127.0.0.1,{SqlPort};Initial Catalog=lgpd;User ID=sa;Password={SqlPassword}";

        public string PlatformUrl => $"http://127.0.0.1:{PlatformPort}";

        /// <summary>Empties the tables, the platform's folder and the service's working folders.</summary>
        public void Reset()
        {
            // Clears this fixed list of tables. The service's work folders sit under BinDir as
            // folder/environment id, the same layout WorkFile builds.
            foreach (var table in new[] { "RESHOP_AMBIENTE", "CLIENTES_VAREJO", "LGPD_FINALIDADE", "CLIENTE_VAR_FINALIDADE", "LGPD_MSG_RESULTADO", "LGPD_SOLICITACAO", "LGPD_LOG" })
                Sql("delete from " + table);
            foreach (var dir in new[] { PackagesDir, Path.Combine(BinDir, "Pendentes"), Path.Combine(BinDir, "Falhas"), Path.Combine(BinDir, "Novo Cadastro") })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            // PackagesDir is recreated empty, because PublishPackage writes into it and the
            // platform serves packages from it.
            Directory.CreateDirectory(PackagesDir);
        }

        public void Sql(string sql) => new SqlUtil().ExecuteNonQueryCmd(sql);

        public DataTable Query(string sql) => new SqlUtil().ExecuteQueryCmd(sql);

        public string Scalar(string sql)
        {
            var rows = Query(sql).Rows;
            // Returns null when there is no row, and otherwise the first column of the first row
            // as text. A database NULL therefore reads as an empty string, which the tests compare
            // against "".
            return rows.Count == 0 ? null : rows[0][0].ToString();
        }

        /// <summary>
        /// Each environment points at the platform with its user, CLIENT_ID NULL for the service to
        /// fill in, sync interval 0 and active. Passing another password makes the login fail.
        /// </summary>
        public void AddEnvironment(int id, string password = PlatformPassword) =>
            Sql($"insert into RESHOP_AMBIENTE (ID_AMBIENTE, DESCRICAO, URL_BASE, USUARIO, SENHA, CLIENT_ID, INTERVALO_SYNC, INATIVO) values ({id}, 'Loja', '{PlatformUrl}', '{PlatformUser}', '{password}', NULL, 0, 0)");

        /// <summary>
        /// Values line up with NewCustomer: ANIVERSARIO with DataNascimento, SEXO F with Sexo 2,
        /// DDD/TELEFONE with phone type 1, and DDD_CELULAR/CELULAR with type 2.
        /// </summary>
        public void AddCustomer(string codigo, string cpf, string nome = "Maria") =>
            Sql("insert into CLIENTES_VAREJO (CODIGO_CLIENTE, CPF_CGC, CLIENTE_VAREJO, RG_IE, CARTAO_AFINIDADE, ANIVERSARIO, TIPO_VAREJO, SEXO, PROFISSAO, DDD, TELEFONE, DDD_CELULAR, CELULAR, CEP, ENDERECO, NUMERO, COMPLEMENTO, BAIRRO, CIDADE, UF, PAIS, EMAIL) " +
                $"values ('{codigo}', '{cpf}', '{nome}', '12345', 'F1', '1990-3-7', 'VIP', 'F', 'Analista', '11', '3333-0000', '11', '99999-0000', '01000-000', 'Rua A', '10', 'Ap 1', 'Centro', 'São Paulo', 'SP', 'Brasil', 'maria@exemplo.com')");

        /// <summary>A package customer equal to the row that AddCustomer writes.</summary>
        public static Customer NewCustomer(string cpf, string nome = "Maria", params object[] finalidades) => new Customer
        {
            Documento = cpf, Documento2 = "12345", Nome = nome, NumeroFidelidade = "F1", DataNascimento = new DateTime(1990, 3, 7),
            Categoria = "VIP", Sexo = 2, Profissao = "Analista",
            Telefones = new object[] { new { TipoTelefone = 1, Ddd = "11", Telefone = "3333-0000" }, new { TipoTelefone = 2, Ddd = "11", Telefone = "99999-0000" } },
            Enderecos = new object[] { new { Cep = "01000-000", Endereco = "Rua A", Numero = "10", Complemento = "Ap 1", Bairro = "Centro", Cidade = "São Paulo", Uf = "SP", Pais = "Brasil" } },
            Redes = new object[] { new { Endereco = "maria@exemplo.com" } },
            Finalidades = finalidades,
        };

        /// <summary>
        /// One purpose as a package carries it. Id ends up as ID_SERVER locally and Permitido as
        /// CONSENTIDO.
        /// </summary>
        public static object Purpose(int id, string codigo, bool permitido) =>
            new { Id = id, Codigo = codigo, Descricao = "Finalidade " + codigo, Permitido = permitido, TermoVinculado = true, TermoVisualizado = false, DataHora = new DateTime(2024, 5, 1, 10, 0, 0) };

        /// <summary>
        /// A package is a JSON object with a Clientes array. With no customers the array is empty,
        /// and it is still a package the platform can deliver.
        /// </summary>
        public static string PackageJson(params Customer[] clientes) => JsonConvert.SerializeObject(new { Clientes = clientes });

        public void PublishPackage(string id, params Customer[] clientes) =>
            File.WriteAllText(Path.Combine(PackagesDir, id + ".json"), PackageJson(clientes));

        /// <summary>
        /// For example, WorkFile("Pendentes", 1, "package_7.json") gives
        /// BinDir/Pendentes/1/package_7.json.
        /// </summary>
        public static string WorkFile(string folder, int environment, string file) => Path.Combine(BinDir, folder, environment.ToString(), file);

        /// <summary>Waits until a Download has delivered the package and processed it, so its run has ended.</summary>
        public void WaitForPackage(string id, int environment = 1) =>
            WaitFor(() => File.Exists(Path.Combine(PackagesDir, "entregues", id + ".json")) && !File.Exists(WorkFile("Pendentes", environment, $"package_{id}.json")));

        /// <summary>
        /// Runs the action with the table renamed away, and with a view in its place when readable, so
        /// that reading it still works and writing it fails, as a database error would.
        /// </summary>
        public void WithBrokenTable(string table, bool readable, Action action)
        {
            // For example, LGPD_MSG_RESULTADO becomes LGPD_MSG_RESULTADO_FORA for as long as the
            // action runs.
            Sql($"alter table {table} rename to {table}_FORA");
            if (readable)
                Sql($"create view {table} as select * from {table}_FORA");
            try
            {
                action();
            }
            finally
            {
                // The finally block drops the view and renames the table back even when the action
                // throws, so later tests and Reset find the table again.
                if (readable)
                    Sql($"drop view {table}");
                Sql($"alter table {table}_FORA rename to {table}");
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            // Checks the condition, then the deadline, then sleeps 200 ms, so a 30 second wait
            // makes about 150 checks. A condition that is already true returns at once, and one
            // still false after the deadline throws TimeoutException.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("A condição esperada não ocorreu em " + seconds + " s.");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Only processes still running are killed. Each is awaited, so both have stopped
            // before their work folder is deleted.
            foreach (var process in new[] { _sql, _platform })
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            Directory.Delete(_work, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port. The port is read back and the
            // listener stopped, so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Start(string script, string arguments, int port)
        {
            // Runs the script with python3 directly, without a shell, quoting the script path.
            var process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {arguments}") { UseShellExecute = false });
            // Waits up to 20 seconds for the port to accept a TCP connection. If the script has
            // already exited, it throws with the script's name instead of waiting out the timeout.
            WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return process.HasExited ? throw new Exception(script + " terminou") : false; }
            }, 20);
            return process;
        }
    }

    /// <summary>
    /// Json.NET writes these public fields as JSON properties of the same names. The object[]
    /// fields take anonymous objects or null, as the Falhas test does with Telefones.
    /// </summary>
    public class Customer
    {
        public string Documento, Documento2, Nome, NumeroFidelidade, Categoria, Profissao;
        public DateTime DataNascimento;
        public int Sexo;
        public bool Anonimizado, Excluido;
        public object[] Telefones, Enderecos, Redes, Finalidades;
    }
}
