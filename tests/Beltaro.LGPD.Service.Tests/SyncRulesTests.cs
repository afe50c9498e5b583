/*
 * Checks the rules of package processing by handing App.ProcessSyncPackages a package built in
 * memory, with no platform involved. Customers are serialized with StandIns.PackageJson, read back
 * as SyncPackageProcess and processed for environment 1. Results are read from CLIENTES_VAREJO,
 * the consent tables and the Falhas folder. The constructor resets the shared database and folders
 * and calls CreateDirectory so the environment's work folders exist before Process runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Beltaro.LGPD.Service.ApplicationService;
using Beltaro.LGPD.Service.Model;
using Beltaro.LGPD.Service.Model.Model.Process;
using Newtonsoft.Json;
using Xunit;

namespace Beltaro.LGPD.Service.Tests
{
    /// <summary>The rules that processing a package rests on, through App.ProcessSyncPackages.</summary>
    [Collection("stand-ins")]
    public class SyncRulesTests
    {
        private readonly StandIns _s;
        private readonly App _app = new App();
        private readonly ReshopEnvironment _environment = new ReshopEnvironment { IdAmbiente = 1 };

        public SyncRulesTests(StandIns standIns)
        {
            _s = standIns;
            _s.Reset();
            _app.CreateDirectory(_environment);
        }

        private void Process(params Customer[] clientes)
        {
            // The JSON round trip gives SyncPackageProcess the shape of a real package.
            // nomeArquivo is set because a failed customer is saved under that name, as
            // falha-regras.json.
            var package = JsonConvert.DeserializeObject<SyncPackageProcess>(StandIns.PackageJson(clientes));
            package.nomeArquivo = "regras.json";
            _app.ProcessSyncPackages(_environment, new List<SyncPackageProcess> { package });
        }

        private string Column(string column, string codigo) => _s.Scalar($"select {column} from CLIENTES_VAREJO where CODIGO_CLIENTE = '{codigo}'");

        [Fact]
        public void A_customer_whose_data_did_not_change_is_not_written()
        {
            _s.AddCustomer("C1", "111");

            Process(StandIns.NewCustomer("111"));

            // DATA_PARA_TRANSFERENCIA stays NULL, read as empty, when nothing differs, so an
            // unchanged customer is never rewritten.
            Assert.Equal("", Column("DATA_PARA_TRANSFERENCIA", "C1"));
        }

        [Fact]
        public void Only_changed_columns_are_updated_by_the_rules_for_category_sex_and_phone_types()
        {
            _s.AddCustomer("C1", "111");
            var cliente = StandIns.NewCustomer("111");
            // An empty Categoria keeps VIP, and Sexo 1 gives M. Type 1 fills DDD/TELEFONE and type
            // 2 fills DDD_CELULAR/CELULAR whatever their order in the list, so the row ends as 31
            // 4444-0000 21 98888-0000.
            cliente.Categoria = "";
            cliente.Sexo = 1;
            cliente.Telefones = new object[] { new { TipoTelefone = 2, Ddd = "21", Telefone = "98888-0000" }, new { TipoTelefone = 1, Ddd = "31", Telefone = "4444-0000" } };

            Process(cliente);

            Assert.Equal("VIP", Column("TIPO_VAREJO", "C1"));
            Assert.Equal("M", Column("SEXO", "C1"));
            Assert.Equal("31 4444-0000 21 98888-0000", $"{Column("DDD", "C1")} {Column("TELEFONE", "C1")} {Column("DDD_CELULAR", "C1")} {Column("CELULAR", "C1")}");
            // Any change sets DATA_PARA_TRANSFERENCIA.
            Assert.NotEqual("", Column("DATA_PARA_TRANSFERENCIA", "C1"));

            // Processing again with Sexo 2 maps it back to F.
            cliente.Sexo = 2;
            Process(cliente);
            Assert.Equal("F", Column("SEXO", "C1"));
        }

        [Fact]
        public void A_new_consent_is_inserted_and_a_changed_one_updated()
        {
            _s.AddCustomer("C1", "111");
            // This purpose has no DataHora, so its DATA_HORA column stays NULL.
            var semData = new { Id = 3, Codigo = "C", Descricao = "Sem data", Permitido = true, TermoVinculado = true, TermoVisualizado = false };
            var cultura = CultureInfo.CurrentCulture;
            // The package is processed under pt-BR, and the culture is restored in finally. The
            // stored date is then read back and formatted invariantly, so the month and day must
            // come out in the right places.
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                Process(StandIns.NewCustomer("111", "Maria", StandIns.Purpose(1, "A", true), semData));

                // The second package turns A from allowed to refused, adds B and repeats C. So A's
                // row is updated, B's is inserted, and C keeps no date.
                Process(StandIns.NewCustomer("111", "Maria", StandIns.Purpose(1, "A", false), StandIns.Purpose(2, "B", true), semData));
            }
            finally
            {
                CultureInfo.CurrentCulture = cultura;
            }
            string Consentimento(string codigo, string coluna) => _s.Scalar($"select C.{coluna} from CLIENTE_VAR_FINALIDADE C join LGPD_FINALIDADE F on C.ID_FINALIDADE = F.ID_FINALIDADE where F.CODIGO = '{codigo}'");

            Assert.Equal("False True", Consentimento("A", "CONSENTIDO") + " " + Consentimento("B", "CONSENTIDO"));
            Assert.Equal("05/01/2024 10:00:00", DateTime.Parse(Consentimento("B", "DATA_HORA")).ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            Assert.Equal("", Consentimento("C", "DATA_HORA"));
        }

        [Fact]
        public void A_customer_request_or_purpose_that_cannot_be_written_leaves_the_customer_in_Falhas()
        {
            // Each of the three customers meets a different broken table: CLIENTES_VAREJO for a
            // changed name, LGPD_SOLICITACAO for a deletion request, and LGPD_FINALIDADE for a new
            // purpose. The tables stay readable, so only the write fails, and that customer must
            // land in falha-regras.json.
            foreach (var (codigo, cpf) in new[] { ("C1", "111"), ("C2", "222"), ("C3", "333") })
                _s.AddCustomer(codigo, cpf);
            var excluido = StandIns.NewCustomer("222");
            excluido.Excluido = true;
            string Falha() => File.ReadAllText(StandIns.WorkFile("Falhas", 1, "falha-regras.json"));

            _s.WithBrokenTable("CLIENTES_VAREJO", true, () => Process(StandIns.NewCustomer("111", "Outro nome")));
            Assert.Contains("\"Documento\":\"111\"", Falha());

            _s.WithBrokenTable("LGPD_SOLICITACAO", true, () => Process(excluido));
            Assert.Contains("\"Documento\":\"222\"", Falha());

            _s.WithBrokenTable("LGPD_FINALIDADE", true, () => Process(StandIns.NewCustomer("333", "Maria", StandIns.Purpose(1, "A", true))));
            Assert.Contains("\"Documento\":\"333\"", Falha());
            // When the purpose cannot be written, no consent row is left for it either.
            Assert.Equal("0", _s.Scalar("select count(*) from CLIENTE_VAR_FINALIDADE"));
        }
        [Fact]
        public void Consents_left_out_of_a_package_are_inactivated_for_that_customer_only()
        {
            // Both customers first get purposes A and B. Repeating both keeps them active, while
            // dropping B from document 111's package marks only C1's B inactive and leaves C2's
            // rows active.
            _s.AddCustomer("C1", "111");
            _s.AddCustomer("C2", "222");
            foreach (var cpf in new[] { "111", "222" })
                Process(StandIns.NewCustomer(cpf, "Maria", StandIns.Purpose(1, "A", true), StandIns.Purpose(2, "B", true)));
            string Inativo(string codigo, string finalidade) => _s.Scalar($"select C.INATIVO from CLIENTE_VAR_FINALIDADE C join LGPD_FINALIDADE F on C.ID_FINALIDADE = F.ID_FINALIDADE where C.CODIGO_CLIENTE = '{codigo}' and F.CODIGO = '{finalidade}'");

            Process(StandIns.NewCustomer("111", "Maria", StandIns.Purpose(1, "A", true), StandIns.Purpose(2, "B", true)));
            Assert.Equal("False False", Inativo("C1", "A") + " " + Inativo("C1", "B"));

            Process(StandIns.NewCustomer("111", "Maria", StandIns.Purpose(1, "A", true)));
            Assert.Equal("False True", Inativo("C1", "A") + " " + Inativo("C1", "B"));
            Assert.Equal("False False", Inativo("C2", "A") + " " + Inativo("C2", "B"));
        }
    }
}
