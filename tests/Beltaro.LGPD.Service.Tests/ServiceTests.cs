/*
 * Drives App.Download, the service's sync run, against the SQL server and platform that StandIns
 * started, and checks the tables, the per-environment work folders under BinDir and the platform's
 * packages folder. A package is published as id.json in PackagesDir and shows up under entregues
 * once delivered. The service then works it through Pendentes, Novo Cadastro or Falhas. Results
 * can appear after Download returns, so tests poll with WaitFor or WaitForPackage before
 * asserting. The constructor resets the shared fixture so each test starts with empty tables and
 * folders.
 */
using System;
using System.IO;
using System.Linq;
using Beltaro.LGPD.Service.ApplicationService;
using Xunit;

namespace Beltaro.LGPD.Service.Tests
{
    /// <summary>The service's sync, through App as the service runs it.</summary>
    [Collection("stand-ins")]
    public class ServiceTests
    {
        private readonly StandIns _s;

        public ServiceTests(StandIns standIns)
        {
            _s = standIns;
            _s.Reset();
        }

        [Fact]
        public void Download_logs_in_stores_client_id_saves_and_processes_packages_and_ends_the_sync()
        {
            // Environment 1 gets the platform's right password, and C1 already exists with
            // document 111, so the package customer matches a local row.
            _s.AddEnvironment(1);
            _s.AddCustomer("C1", "111");
            _s.PublishPackage("7", StandIns.NewCustomer("111", "Maria Souza", StandIns.Purpose(10, "MKT", true)));

            new App().Download();

            // The test waits both for package 7 to be delivered and for the consent row to be
            // written before asserting.
            StandIns.WaitFor(() => File.Exists(Path.Combine(_s.PackagesDir, "entregues", "7.json")) && _s.Scalar("select count(*) from CLIENTE_VAR_FINALIDADE") == "1");
            // After a good login the platform's client id is stored on the environment row. The
            // customer's name is taken from the package, and purpose MKT is created locally with
            // the package's id 10 kept as ID_SERVER and consent set.
            Assert.Equal(StandIns.ClientId, _s.Scalar("select CLIENT_ID from RESHOP_AMBIENTE where ID_AMBIENTE = 1"));
            Assert.Equal("Maria Souza", _s.Scalar("select CLIENTE_VAREJO from CLIENTES_VAREJO where CODIGO_CLIENTE = 'C1'"));
            var finalidade = _s.Query("select ID_FINALIDADE, ID_AMBIENTE, ID_SERVER from LGPD_FINALIDADE where CODIGO = 'MKT'").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal("1", finalidade["ID_AMBIENTE"].ToString());
            Assert.Equal("10", finalidade["ID_SERVER"].ToString());
            Assert.Equal("True", _s.Scalar($"select CONSENTIDO from CLIENTE_VAR_FINALIDADE where CODIGO_CLIENTE = 'C1' and ID_FINALIDADE = {finalidade["ID_FINALIDADE"]}"));
            // The Pendentes copy of the package is removed once it has been processed.
            StandIns.WaitFor(() => !File.Exists(StandIns.WorkFile("Pendentes", 1, "package_7.json")));
        }
        [Fact]
        public void A_refused_login_is_logged_and_skips_the_platform_but_still_processes_local_files()
        {
            // A wrong password makes the platform refuse the login.
            _s.AddEnvironment(2, "senha errada");
            _s.AddCustomer("C2", "222");
            _s.PublishPackage("8", StandIns.NewCustomer("222", "Remoto"));
            // A package is written by hand into environment 2's Pendentes folder to show that
            // local files are processed even when nothing can be downloaded.
            Directory.CreateDirectory(Path.GetDirectoryName(StandIns.WorkFile("Pendentes", 2, "x")));
            File.WriteAllText(StandIns.WorkFile("Pendentes", 2, "package_local.json"), StandIns.PackageJson(StandIns.NewCustomer("222", "Local")));

            new App().Download();

            StandIns.WaitFor(() => !File.Exists(StandIns.WorkFile("Pendentes", 2, "package_local.json")));
            Assert.Equal("Local", _s.Scalar("select CLIENTE_VAREJO from CLIENTES_VAREJO where CODIGO_CLIENTE = 'C2'"));
            // The refusal is logged once with code 1016, both in LGPD_LOG and in the day's text
            // log in BinDir. CLIENT_ID stays NULL (read as empty), and package 8 is never
            // delivered, so it stays in the platform's folder.
            Assert.Equal("1", _s.Scalar("select count(*) from LGPD_LOG where LX_COD_OCORRENCIA = 1016"));
            Assert.Equal("", _s.Scalar("select CLIENT_ID from RESHOP_AMBIENTE where ID_AMBIENTE = 2"));
            Assert.True(File.Exists(Path.Combine(_s.PackagesDir, "8.json")));
            Assert.Contains("LxCodOcorrência: 1016", File.ReadAllText(Path.Combine(StandIns.BinDir, $"BeltaroLGPDService - {DateTime.Now:dd-MM-yyy}.txt")));
        }

        [Fact]
        public void A_deleted_customer_gets_one_request_and_no_more_when_the_package_comes_again()
        {
            _s.AddEnvironment(1);
            _s.AddCustomer("C3", "333");
            var excluido = StandIns.NewCustomer("333");
            excluido.Excluido = true;
            var app = new App();
            foreach (var id in new[] { "20", "21" })
            {
                _s.PublishPackage(id, excluido);
                app.Download();
                _s.WaitForPackage(id);
            }

            // The first run records one request of type E for document 333. The second run must
            // find that request and add none, so the table holds a single row.
            Assert.Equal("E", _s.Scalar("select TIPO_SOLICITACAO from LGPD_SOLICITACAO where DOCUMENTO = '333' and ID_AMBIENTE = 1"));
            Assert.Equal("1", _s.Scalar("select count(*) from LGPD_SOLICITACAO"));
        }

        [Fact]
        public void Processed_requests_are_confirmed_to_the_platform_and_marked_returned()
        {
            // Sets up a request for document 444 that points at message 5 and is ready to confirm.
            // Package 30 has no customers and only gives the run something to download.
            _s.AddEnvironment(1);
            _s.Sql("insert into LGPD_MSG_RESULTADO (ID_LGPD_MSG_RESULTADO, MSG_RESULTADO) values (5, 'Dados anonimizados')");
            _s.Sql("insert into LGPD_SOLICITACAO (TIPO_SOLICITACAO, DOCUMENTO, SISTEMA_SOLICITANTE, ID_AMBIENTE, ID_LGPD_STATUS_PROCESSAMENTO, ID_LGPD_STATUS_SOLICITACAO, ID_LGPD_MSG_RESULTADO) values ('A', '444', 'RESHOP', 1, 2, 2, 5)");
            _s.PublishPackage("30");

            new App().Download();

            // Once confirmed, the request status becomes 3. The platform records what it receives
            // in confirmados.jsonl, where the document, the anonymization flag and the message
            // text must appear.
            StandIns.WaitFor(() => _s.Scalar("select ID_LGPD_STATUS_SOLICITACAO from LGPD_SOLICITACAO where DOCUMENTO = '444'") == "3");
            var sent = File.ReadAllText(Path.Combine(_s.PackagesDir, "confirmados.jsonl"));
            Assert.Contains("\"Document\": \"444\", \"Anonymzation\": true, \"Reason\": \"Dados anonimizados\"", sent);
        }

        [Fact]
        public void A_failed_query_for_processed_requests_is_logged_and_the_run_goes_on()
        {
            // Renaming LGPD_MSG_RESULTADO away with no view makes the query for processed requests
            // fail. The run must still deliver package 31 and log one entry whose COMPLEMENTO
            // starts with PostConfirmAnonymization.
            _s.AddEnvironment(1);
            _s.PublishPackage("31");

            _s.WithBrokenTable("LGPD_MSG_RESULTADO", false, () =>
            {
                new App().Download();
                _s.WaitForPackage("31");
                StandIns.WaitFor(() => _s.Scalar("select count(*) from LGPD_LOG where COMPLEMENTO like 'PostConfirmAnonymization%'") == "1");
            });
        }

        [Fact]
        public void A_customer_with_no_local_record_waits_in_Novo_Cadastro_until_it_exists()
        {
            // Neither 555 nor 556 exists locally, so package 40's customers are saved as
            // novoCadastro-package_40.json and the Pendentes copy is removed.
            _s.AddEnvironment(1);
            _s.PublishPackage("40", StandIns.NewCustomer("555", "Ana"), StandIns.NewCustomer("556", "Bia"));
            var app = new App();
            app.Download();
            var waiting = StandIns.WorkFile("Novo Cadastro", 1, "novoCadastro-package_40.json");
            StandIns.WaitFor(() => File.Exists(waiting) && !File.Exists(StandIns.WorkFile("Pendentes", 1, "package_40.json")));

            // After C5 is added, the next run also processes the waiting file: C5 gets the package
            // name, and only 556 is left in the file.
            _s.AddCustomer("C5", "555");
            _s.PublishPackage("41");
            app.Download();
            _s.WaitForPackage("41");

            Assert.Equal("Ana", _s.Scalar("select CLIENTE_VAREJO from CLIENTES_VAREJO where CODIGO_CLIENTE = 'C5'"));
            Assert.Equal(new[] { "556" }, Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(waiting))["Clientes"].Select(c => (string)c["Documento"]));

            // Once the last customer exists, the waiting file is processed and removed.
            _s.AddCustomer("C6", "556");
            app.Download();

            StandIns.WaitFor(() => !File.Exists(waiting));
            Assert.Equal("Bia", _s.Scalar("select CLIENTE_VAREJO from CLIENTES_VAREJO where CODIGO_CLIENTE = 'C6'"));
        }

        [Fact]
        public void A_customer_that_fails_goes_to_Falhas_and_is_retried_on_the_next_run()
        {
            _s.AddEnvironment(1);
            _s.AddCustomer("C6", "666");
            // A null Telefones makes this customer fail. The row keeps its old name, the customer
            // is saved as falha-package_50.json in Falhas, and code 1012 is logged.
            var broken = StandIns.NewCustomer("666", "Joana");
            broken.Telefones = null;
            _s.PublishPackage("50", broken);
            var app = new App();
            app.Download();
            var failed = StandIns.WorkFile("Falhas", 1, "falha-package_50.json");
            StandIns.WaitFor(() => File.Exists(failed));
            Assert.Equal("Maria", _s.Scalar("select CLIENTE_VAREJO from CLIENTES_VAREJO where CODIGO_CLIENTE = 'C6'"));
            Assert.Equal("1", _s.Scalar("select count(*) from LGPD_LOG where LX_COD_OCORRENCIA = 1012"));

            // A later run retries the Falhas file, fails again, logs a second 1012 and keeps the
            // file.
            _s.PublishPackage("51");
            app.Download();
            _s.WaitForPackage("51");
            Assert.Equal("2", _s.Scalar("select count(*) from LGPD_LOG where LX_COD_OCORRENCIA = 1012"));
            Assert.True(File.Exists(failed));

            // Replacing the null phones with an empty list in the saved file lets the next run
            // succeed, remove the file and write the new name.
            File.WriteAllText(failed, File.ReadAllText(failed).Replace("\"Telefones\":null", "\"Telefones\":[]"));
            app.Download();

            StandIns.WaitFor(() => !File.Exists(failed));
            Assert.Equal("Joana", _s.Scalar("select CLIENTE_VAREJO from CLIENTES_VAREJO where CODIGO_CLIENTE = 'C6'"));
        }
    }
}
