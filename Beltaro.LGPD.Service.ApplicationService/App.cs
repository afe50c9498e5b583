/*
 * Runs a periodic sync between remote LGPD environments and the local customer database, passing
 * package files through per-environment folders on disk. Download drives each pass: for each
 * environment whose interval has elapsed it gets a bearer token, fetches a client id when needed,
 * and downloads the listed packages as JSON files into Pendentes. It then confirms the sync and
 * anonymizations remotely and reprocesses the Novo Cadastro, Falhas and Pendentes folders in that
 * order. Processing matches each customer by document, then updates fields and purposes, records
 * deletion or anonymization requests, or parks unmatched customers. Tokens, environments and
 * purposes are cached in fields across passes, and _customerFail collects one file's failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Beltaro.LGPD.Service.Model;
using Beltaro.LGPD.Service.Repository;
using Beltaro.LGPD.Service.Model.Model.Process;
using System.Net.Http.Headers;
using Beltaro.LGPD.Service.ApplicationService.Helper;
using System.Net.Http;
using System.Diagnostics;
using System.Reflection;
using System.Security.Permissions;

namespace Beltaro.LGPD.Service.ApplicationService
{
    public class App
    {
        /// <summary>
        /// Token cache with at most one entry per environment id; GenerateToken adds or replaces
        /// entries, and Download looks tokens up by idAmbiente.
        /// </summary>
        private List<Model.Model.Response.Token> _token = new List<Model.Model.Response.Token>();
        /// <summary>
        /// Environments loaded once and reused for the life of the instance, so the UltimaExecucao
        /// set on these objects is what the next interval check in Download reads.
        /// </summary>
        private List<ReshopEnvironment> _environments = new List<ReshopEnvironment>();
        /// <summary>
        /// Purpose cache shared by all environments, so lookups filter by both IdAmbiente and
        /// Codigo; ValidateLgpdFinality adds newly inserted rows so ValidateCustomerFinality can
        /// find their ids.
        /// </summary>
        private List<LgpdFinalidade> _lgpdFinalities = new List<LgpdFinalidade>();
        /// <summary>
        /// Failed customers of the file being processed; ProcessSyncPackages resets it per file,
        /// and the Validate methods append to it from their catch blocks, so they must only run
        /// inside that loop.
        /// </summary>
        private List<Cliente> _customerFail;
        /// <summary>
        /// Folder of the running assembly with a trailing separator, e.g. "C:\svc\App.dll" minus
        /// the module name "App.dll" gives "C:\svc\"; every folder path below is appended to it.
        /// </summary>
        private string _directory;
        public App()
        {
            var myAssembly = Assembly.GetExecutingAssembly();
            // Removing the module file name from the assembly path leaves its directory, so
            // Pendentes, Falhas and Novo Cadastro are resolved next to the binary.
            _directory = myAssembly.Location.Replace(myAssembly.Modules.FirstOrDefault().Name, "");
        }
        /// <summary>
        /// As an async void method, callers can't await it; it returns to the caller at its first
        /// incomplete await, and exceptions inside the loop are only logged.
        /// </summary>
        public async void Download()
        {
            List<SyncPackageProcess> syncPackageProcesses = new List<SyncPackageProcess>();
            List<SyncPackageProcess> syncPackageProcessesNewCustom = new List<SyncPackageProcess>();
            LoadEnvironments();
            // Each environment is handled in its own try, so an error in one is logged and the
            // loop moves on to the next.
            foreach (var item in _environments)
            {
                try
                {
                    // The interval is measured from the last run plus IntervaloSync minutes: with
                    // last run 10:00 and interval 30, at 10:20 the difference is -10 minutes and
                    // the environment is skipped, while at 10:40 it is +10 minutes and it runs.
                    var diff = DateTime.Now.Subtract(item.UltimaExecucao.AddMinutes(item.IntervaloSync));
                    if (diff.TotalHours < 0)
                        continue;
                    // GenerateToken logs its own errors, so the lookup below can find no token;
                    // then the download is skipped but the local folders are still processed.
                    GenerateToken(item);
                    bool downloaded = false;
                    var token = _token.Where(i => i.idAmbiente == item.IdAmbiente).FirstOrDefault();
                    if (token != null)
                    {
                        // The client id is fetched only when the environment has none yet, and the
                        // value returned is kept on the cached environment object.
                        if (string.IsNullOrEmpty(item.ClientId))
                        {
                            Model.Model.Response.SyncPackage package = await GetClientId(item, token.access_token);
                            item.ClientId = package.ClientId;
                        }
                        // Rechecked because GetClientId returns an empty package when its call
                        // fails, leaving ClientId empty.
                        if (!string.IsNullOrEmpty(item.ClientId))
                        {
                            var listPackages = await GetListUrlSyncPackage(item, token.access_token);
                            // Only when every listed package was saved does downloaded become
                            // true, and only then are the end-of-sync and anonymization
                            // confirmations sent.
                            if (listPackages.Length > 0)
                                downloaded = await GetPackages(listPackages, item, token.access_token);
                            if (downloaded)
                            {
                                // Both posts are async void and are not awaited, so each runs on
                                // past its first await while the loop continues to local
                                // processing.
                                PostEndSyncPackage(item, token.access_token);
                                PostConfirmAnonymization(item, token.access_token);
                            }
                        }
                    }
                    try
                    {
                        // Files parked in Novo Cadastro are retried first, since earlier passes
                        // may have created their customers' records meanwhile.
                        syncPackageProcessesNewCustom = LoadSyncPackages(item, false, true);
                        ProcessSyncPackages(item, syncPackageProcessesNewCustom, false, true);
                        // Previously failed customers from Falhas are retried next.
                        syncPackageProcesses = LoadSyncPackages(item, true);
                        ProcessSyncPackages(item, syncPackageProcesses, true);
                    }
                    catch (Exception ex)
                    {
                        new LogCustomRepository(1015, ex.Message, "Download - " + ex.InnerException?.ToString());

                    }
                    finally
                    {
                        // In finally, so Pendentes is processed and UltimaExecucao advanced even
                        // when the retries above throw.
                        syncPackageProcesses = LoadSyncPackages(item);
                        ProcessSyncPackages(item, syncPackageProcesses);
                        item.UltimaExecucao = DateTime.Now;
                    }

                }
                catch (Exception ex)
                {
                    new LogCustomRepository(1015, ex.Message, "Download - " + ex.InnerException?.ToString());
                }

            }
        }
        /// <summary>
        /// Calls the package endpoint with an empty ClientId and stores the returned package
        /// through the repository; on any error the error is logged and an empty SyncPackage is
        /// returned.
        /// </summary>
        public async Task<Model.Model.Response.SyncPackage> GetClientId(ReshopEnvironment environment, string token)
        {
            Model.Model.Response.SyncPackage package = new Model.Model.Response.SyncPackage();
            ReshopenvironmentRepository reshopenvironment = new ReshopenvironmentRepository();
            JsonRestApi jsonRestApi = new JsonRestApi();
            try
            {
                // Appends a trailing slash if missing, and the change is written back to the
                // shared environment object.
                if (!environment.UrlBase.EndsWith("/"))
                    environment.UrlBase = environment.UrlBase + "/";

                var uri = environment.UrlBase + "/api/integration/SyncPackage?ClientId=";
                HttpClient httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", token)
                }
                };

                // The body is read regardless of the HTTP status code, so any response body the
                // JSON converter can parse is used.
                var resultadoAPI = await (await httpClient.GetAsync(uri)).Content.ReadAsStringAsync();

                package = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Model.Response.SyncPackage>(resultadoAPI);

                // Persists the environment together with the received package through the
                // repository.
                reshopenvironment.UpdateReshopenvironment(environment, package);


            }
            catch (Exception ex)
            {
                new LogCustomRepository(1002, ex.Message, "GetClientId - " + ex.InnerException?.ToString());
            }
            return package;
        }
        /// <summary>
        /// Loads environments only while the list is empty, so repeated Download passes reuse the
        /// same objects and their in-memory state; a failed load is logged and leaves the list
        /// empty for a later attempt.
        /// </summary>
        public void LoadEnvironments()
        {
            ReshopenvironmentRepository reshopenvironment = new ReshopenvironmentRepository();
            try
            {
                if (_environments.Count() == 0)
                    _environments = reshopenvironment.CreateObjectReshopenvironment();
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1001, ex.Message, "LoadEnvironments - " + ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Ensures _token holds a current token for the environment: it requests one with the
        /// password grant when none is cached, and replaces the cached one once DateTime.Now passes
        /// its ExpiresDateTime; otherwise it does nothing.
        /// </summary>
        public void GenerateToken(ReshopEnvironment environment)
        {
            // Declared outside the try so the raw response can be included in the log when
            // deserializing it fails.
            string json = string.Empty;
            try
            {
                var token = _token.Where(i => i.idAmbiente == environment.IdAmbiente).FirstOrDefault();

                if (!environment.UrlBase.EndsWith("/"))
                    environment.UrlBase = environment.UrlBase.Trim() + "/";

                if (token == null)
                {
                    JsonRestApi jsonRestApi = new JsonRestApi();
                    List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
                    // The same credential pairs form the url-encoded body and are also passed to
                    // Post as its headers argument.
                    headers.Add(new KeyValuePair<string, string>("grant_type", "password"));
                    headers.Add(new KeyValuePair<string, string>("username", environment.Usuario.Trim()));
                    headers.Add(new KeyValuePair<string, string>("password", environment.Senha.Trim()));
                    var content = new FormUrlEncodedContent(headers);
                    json = jsonRestApi.Post(environment.UrlBase + "Token", content, true, headers, 60000, false, "application/json", false);
                    // If deserialization throws, nothing is added to the cache and the next call
                    // tries again.
                    token = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Model.Response.Token>(json);
                    token.idAmbiente = environment.IdAmbiente;
                    _token.Add(token);
                }
                else
                {
                    if (DateTime.Now > token.ExpiresDateTime)
                    {
                        JsonRestApi jsonRestApi = new JsonRestApi();
                        List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
                        headers.Add(new KeyValuePair<string, string>("grant_type", "password"));
                        headers.Add(new KeyValuePair<string, string>("username", environment.Usuario.Trim()));
                        headers.Add(new KeyValuePair<string, string>("password", environment.Senha.Trim()));
                        var content = new FormUrlEncodedContent(headers);
                        json = jsonRestApi.Post(environment.UrlBase + "Token", content, true, headers, 60000, false, "application/json", false);
                        var newtoken = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Model.Response.Token>(json);
                        newtoken.idAmbiente = environment.IdAmbiente;
                        // The expired entry is removed and the new one added, keeping one token
                        // per environment id.
                        _token.Remove(token);
                        _token.Add(newtoken);
                    }
                }
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1016, ex.Message, "GenerateToken - " + json + ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Requests the package list for the environment's ClientId and Product and returns the
        /// Packages of the reply; an empty body or an exception is logged and the Packages of a
        /// default SyncPackage are returned instead.
        /// </summary>
        public async Task<Model.Model.Response.Package[]> GetListUrlSyncPackage(ReshopEnvironment environment, string token)
        {
            Model.Model.Response.SyncPackage package = new Model.Model.Response.SyncPackage();
            try
            {
                if (!environment.UrlBase.EndsWith("/"))
                    environment.UrlBase = environment.UrlBase + "/";
                // ClientId and Product are trimmed before being placed in the query string.
                var uri = environment.UrlBase + "/api/integration/SyncPackage?ClientId=" + environment.ClientId.Trim() + "&product=" + environment.Product.Trim();
                HttpClient httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", token)
                }
                };
                var resultadoAPI = await (await httpClient.GetAsync(uri)).Content.ReadAsStringAsync();
                // An empty body isn't deserialized; it is logged as an invalid reply.
                if (!string.IsNullOrEmpty(resultadoAPI))
                    package = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.Model.Response.SyncPackage>(resultadoAPI);
                else
                    new LogCustomRepository(1016, "O Retorno da API do Reshop é inválido, favor verificar com a equipe do Reshop: ", " - Retorno Reshop - ");
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1003, ex.Message, "GetListUrlSyncPackage - Retorno Reshop inválido " + ex.InnerException?.ToString());
            }
            return package.Packages;

        }
        /// <summary>
        /// Downloads every package URL and saves each body as
        /// Pendentes\{IdAmbiente}\package_{Id}.json, returning true only when all were saved.
        /// </summary>
        public async Task<bool> GetPackages(Model.Model.Response.Package[] packages, ReshopEnvironment environment, string token)
        {
            int quantityProcessed = 0;
            HttpClient httpClient = new HttpClient();

            try
            {
                // Packages are fetched one at a time, in list order, through one HttpClient.
                for (int i = 0; i < packages.Length; i++)
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var resultadoAPI = await (await httpClient.GetAsync(packages[i].URL)).Content.ReadAsStringAsync();
                    // An empty body is skipped without being counted, so the method then returns
                    // false even though the other files stay on disk.
                    if (!string.IsNullOrEmpty(resultadoAPI))
                    {
                        string fileName = "package_" + packages[i].Id + ".json";
                        new FileIOPermission(FileIOPermissionAccess.AllAccess, _directory + "Pendentes\\" + environment.IdAmbiente);

                        // The environment folder is created on demand, since this can run before
                        // CreateDirectory has been called for it.
                        if (!System.IO.Directory.Exists(_directory + "Pendentes\\" + environment.IdAmbiente))
                            System.IO.Directory.CreateDirectory(_directory + "Pendentes\\" + environment.IdAmbiente);

                        // Deleting first makes AppendAllText write a fresh copy, so re-downloading
                        // a package id replaces its earlier file.
                        if (System.IO.File.Exists(_directory + "Pendentes\\" + environment.IdAmbiente + "\\" + fileName))
                            System.IO.File.Delete(_directory + "Pendentes\\" + environment.IdAmbiente + "\\" + fileName);

                        System.IO.File.AppendAllText(_directory + "Pendentes\\" + environment.IdAmbiente + "\\" + fileName, resultadoAPI);

                        quantityProcessed++;
                    }
                }
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1004, ex.Message, "GetPackages - " + ex.InnerException?.ToString());
                // Any exception zeroes the count so the result is false; files saved before the
                // failure remain and are processed later in the same pass.
                quantityProcessed = 0;
            }
            // For three packages where the second returns an empty body, the count is 2 against a
            // length of 3, giving false.
            if (packages.Length == quantityProcessed)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Tells the server the sync for this ClientId is finished by posting it as JSON; the
        /// response is not read and any error is only logged.
        /// </summary>
        public async void PostEndSyncPackage(ReshopEnvironment environment, string token)
        {
            try
            {
                var uri = environment.UrlBase + "/api/integration/EndSyncPackage";
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var endSyncPackagePost = new EndSyncPackgePost() { ClientId = environment.ClientId };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(endSyncPackagePost);
                await httpClient.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json"));
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1005, ex.Message, "PostEndSyncPackage - " + ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Sends the environment's pending anonymization answers to the server and, when the
        /// reply's Result is true, marks each one sent as returned.
        /// </summary>
        public async void PostConfirmAnonymization(ReshopEnvironment environment, string token)
        {
            var lgpdSolicitacaoRepository = new LgpdSolicitacaoRepository();

            try
            {
                // The list loaded here is both the payload and the set of records updated
                // afterwards, so only what was sent is marked.
                var responseClients = lgpdSolicitacaoRepository.SelectClienteSolicitacaoReturn(environment.IdAmbiente);
                var uri = environment.UrlBase + "/api/Integration/ConfirmAnonymization";
                HttpClient httpClient = new HttpClient();
                ConfirmAnonymizationPost confirmAnonymizationPost = new ConfirmAnonymizationPost();
                confirmAnonymizationPost.ClientId = environment.ClientId;
                confirmAnonymizationPost.Documents = responseClients;
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(confirmAnonymizationPost);
                var result = await httpClient.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json"));

                // Blocks on the byte read with Result inside the async method before decoding the
                // body as UTF-8.
                var str = Encoding.UTF8.GetString(result.Content.ReadAsByteArrayAsync().Result);

                // An empty or blank reply leaves every record unmarked.
                if (!string.IsNullOrWhiteSpace(str))
                {
                    var returnPost = Newtonsoft.Json.JsonConvert.DeserializeObject<ReturnPostSolicitationClient>(str);

                    // With Result false no record is marked.
                    if (returnPost.Result)
                        foreach (var responseClient in responseClients)
                            lgpdSolicitacaoRepository.UpdateClienteSolicitacaoReturn(responseClient, environment.IdAmbiente);

                }
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1005, ex.Message, "PostConfirmAnonymization - " + ex.InnerException?.ToString());
            }
        }
        public void PostReceivement()
        {

        }
        /// <summary>
        /// The failed and newCustom flags select which folder the packages came from. Each file is
        /// deleted after processing, and its leftovers are written to the Falhas and Novo Cadastro
        /// files.
        /// </summary>
        public void ProcessSyncPackages(ReshopEnvironment environment, List<SyncPackageProcess> syncPackageProcesses, bool failed = false, bool newCustom = false)
        {
            try
            {
                // Each file is handled with its own _customerFail and new-registration list, so
                // leftovers are saved per file under the file's own name.
                foreach (var item in syncPackageProcesses)
                {
                    _customerFail = new List<Cliente>();
                    SyncPackageProcess syncPackageProcess = new SyncPackageProcess();
                    syncPackageProcess.nomeArquivo = item.nomeArquivo;

                    List<Cliente> clientsNewCustom = new List<Cliente>();

                    foreach (var itemCustomer in item.Clientes)
                    {
                        // Run first so every purpose code of the customer exists in
                        // _lgpdFinalities before ValidateCustomerFinality looks up its id.
                        ValidateLgpdFinality(itemCustomer, environment);
                        ClientesVarejo clientDb = LoadClientDb(itemCustomer.Documento);
                        // A customer whose loaded record has no CPF_CGC counts as unknown locally
                        // and is kept for the Novo Cadastro file.
                        if (string.IsNullOrEmpty(clientDb.CPF_CGC))
                        {
                            clientsNewCustom.Add(itemCustomer);
                        }
                        else
                        {
                            // Deleted or anonymized customers only get a request recorded; their
                            // fields and purposes are not updated.
                            if (itemCustomer.Anonimizado || itemCustomer.Excluido)
                                ValidateCustomerSolicitation(clientDb, itemCustomer, environment);
                            else
                            {
                                ValidateCustomer(clientDb, itemCustomer, item, environment);
                                ValidateCustomerFinality(clientDb, itemCustomer, item, environment);
                            }
                            // Once any customer in the file is matched, the file with this name is
                            // removed from the Novo Cadastro folder; File.Delete doesn't throw
                            // when the file is absent.
                            System.IO.File.Delete(_directory + "Novo Cadastro\\" + environment.IdAmbiente.ToString() + "/" + item.nomeArquivo);
                        }

                    }
                    // Each run removes the file from the folder that it was read from.
                    string origem = failed ? @"Falhas\" : newCustom ? @"Novo Cadastro\" : @"Pendentes/";

                    // Deleting before the saves below matters for Falhas and Novo Cadastro runs:
                    // leftovers are written back to the same folder under the same name, and a
                    // later delete would remove them.
                    System.IO.File.Delete(_directory + origem + environment.IdAmbiente + "/" + item.nomeArquivo);
                    // Failures are written to a failure file in every run, so a customer that fails
                    // again is retried again.
                    if (_customerFail.Count > 0)
                    {
                        // For a file of five customers where two fail validation, this file holds
                        // only those two, under the file's name with the "falha-" prefix.
                        SyncPackageProcess syncPackageProcessFail = new SyncPackageProcess();
                        syncPackageProcessFail.Clientes = _customerFail.ToArray();
                        syncPackageProcessFail.nomeArquivo = item.nomeArquivo;
                        SaveSyncPackageAfterProcess(syncPackageProcessFail, environment, true);
                    }
                    // Unmatched customers are written to a new-registration file in every run, so
                    // they wait there until their record exists.
                    if (clientsNewCustom.Count() > 0)
                    {
                        // The list is reused with only the unmatched customers, so a file of five
                        // with three unknown documents is saved holding those three.
                        syncPackageProcess.Clientes = clientsNewCustom.ToArray();
                        SaveSyncPackageAfterProcess(syncPackageProcess, environment);
                    }
                }
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1007, ex.Message, "ProcessSyncPackages - " + ex.InnerException?.ToString());
            }

        }
        /// <summary>
        /// Writes under a prefixed name ("novoCadastro-" or "falha-") in the environment's folder; a
        /// name read from that folder already has the prefix and keeps it. Any previous file with
        /// that name is replaced.
        /// </summary>
        public void SaveSyncPackageAfterProcess(SyncPackageProcess syncPackage, ReshopEnvironment environment, bool failed = false)
        {
            // The target folders must already exist; LoadSyncPackages creates them through
            // CreateDirectory before any processing.
            try
            {
                if (!failed)
                {
                    string directory = _directory + "Novo Cadastro\\" + environment.IdAmbiente.ToString();
                    // "package_7.json" becomes "novoCadastro-package_7.json", while a name read
                    // back from that folder already starts with the prefix and is kept as it is.
                    string fileName = syncPackage.nomeArquivo.StartsWith("novoCadastro-") ? syncPackage.nomeArquivo : "novoCadastro-" + syncPackage.nomeArquivo;
                    if (System.IO.File.Exists(directory + "\\" + fileName))
                        System.IO.File.Delete(directory + "\\" + fileName);
                    // The whole object is serialized, including nomeArquivo, though
                    // LoadSyncPackages overwrites that field with the file name when reading.
                    System.IO.File.AppendAllText(directory + "\\" + fileName, Newtonsoft.Json.JsonConvert.SerializeObject(syncPackage));
                }
                else
                {
                    string directory = _directory + "Falhas\\" + environment.IdAmbiente.ToString();
                    // "package_7.json" becomes "falha-package_7.json", so repeated failures keep
                    // one file per source package.
                    string fileName = syncPackage.nomeArquivo.StartsWith("falha-") ? syncPackage.nomeArquivo : "falha-" + syncPackage.nomeArquivo;
                    if (System.IO.File.Exists(directory + "\\" + fileName))
                        System.IO.File.Delete(directory + "\\" + fileName);
                    System.IO.File.AppendAllText(directory + "\\" + fileName, Newtonsoft.Json.JsonConvert.SerializeObject(syncPackage));
                }
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1014, ex.Message, "SaveSyncPackageAfterProcess - " + ex.InnerException?.ToString());

            }
        }
        /// <summary>
        /// Inserts, for this environment, any purpose code of the customer not yet known, and adds
        /// it to the cache with the id returned by the insert; known codes are left as they are.
        /// </summary>
        public void ValidateLgpdFinality(Model.Model.Process.Cliente customerSyncPackage, ReshopEnvironment environment)
        {
            LgpdFinalidadeRepository lgpdFinalidadeRepository = new LgpdFinalidadeRepository();
            try
            {
                // Fills the cache on first use; later calls reuse it.
                LoadLgpdFinalities();

                foreach (var item in customerSyncPackage.Finalidades)
                {
                    // A code is matched per environment, so the same code in two environments gets
                    // two rows.
                    var finality = _lgpdFinalities.Where(i => i.IdAmbiente == environment.IdAmbiente && i.Codigo == item.Codigo).FirstOrDefault();
                    if (finality == null)
                    {
                        finality = new LgpdFinalidade();
                        finality.Codigo = item.Codigo;
                        finality.Descricao = item.Descricao;
                        finality.IdAmbiente = environment.IdAmbiente;
                        finality.IdServer = item.Id.ToString();
                        finality.Inativo = false;
                        finality.IdFinalidade = lgpdFinalidadeRepository.InsertLgpdFinalidade(finality);
                        _lgpdFinalities.Add(finality);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed insert is logged only; the customer is not added to _customerFail here.
                new LogCustomRepository(1008, ex.Message, "ValidateLgpdFinality - " + ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Loads all purposes only while the cache is empty, so if the repository returns none it
        /// is queried again on every call.
        /// </summary>
        public void LoadLgpdFinalities()
        {
            if (_lgpdFinalities.Count() == 0)
            {
                LgpdFinalidadeRepository lgpdFinalidadeRepository = new LgpdFinalidadeRepository();
                _lgpdFinalities = lgpdFinalidadeRepository.CreateListLgpdFinalidade();
            }
        }
        /// <summary>
        /// Reads every top-level *.json file of the chosen folder for the environment into
        /// SyncPackageProcess objects; failed takes precedence over newCustomer, and with neither
        /// the Pendentes folder is read.
        /// </summary>
        public List<SyncPackageProcess> LoadSyncPackages(ReshopEnvironment environment, bool failed = false, bool newCustomer = false)
        {
            List<SyncPackageProcess> syncPackageProcessesPending = new List<SyncPackageProcess>();
            try
            {
                // Creates all three folders for the environment so the GetFiles call below has a
                // folder to read.
                CreateDirectory(environment);
                string path = failed ? @"Falhas\" : newCustomer ? @"Novo Cadastro\" : @"Pendentes\";
                var files = System.IO.Directory.GetFiles(_directory + path + environment.IdAmbiente.ToString(), "*.json", System.IO.SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++)
                {
                    using (System.IO.StreamReader stream = new System.IO.StreamReader(files[i]))
                    {
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(files[i]);
                        var item = Newtonsoft.Json.JsonConvert.DeserializeObject<SyncPackageProcess>(stream.ReadToEnd());
                        // The on-disk name replaces any serialized nomeArquivo, so later deletes
                        // and saves use the actual file name.
                        item.nomeArquivo = fileInfo.Name;
                        syncPackageProcessesPending.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable file stops the loop; files read before it are still returned and
                // processed.
                new LogCustomRepository(1006, ex.Message, "LoadSyncPackagesPending - " + ex.InnerException?.ToString());
            }
            return syncPackageProcessesPending;
        }
        /// <summary>
        /// Brings the customer's purpose links in line with the package: missing links are
        /// inserted, links whose consent differs are updated, and links absent from the package are
        /// inactivated.
        /// </summary>
        public void ValidateCustomerFinality(ClientesVarejo clienteDb, Model.Model.Process.Cliente clienteSyncPackage, SyncPackageProcess syncPackage, ReshopEnvironment environment)
        {
            ClienteFinalidadeRepository clienteFinalidadeRepository = new ClienteFinalidadeRepository();
            try
            {
                // Starts with every purpose id on the record; each id seen in the package is
                // removed below, so what remains is inactivated. With {1,2,3} stored and package
                // codes mapping to 2 and 4, link 4 is inserted, 2 updated only if consent differs,
                // and 1 and 3 inactivated.
                HashSet<int> finalidadesAtuais = new HashSet<int>(clienteDb.Finalidades.Select(f => f.IdFinalidade));

                //novas finalidades
                foreach (var item in clienteSyncPackage.Finalidades)
                {
                    ClienteFinalidade clienteFinalidade = clienteDb.Finalidades.Where(i => i.CodigoFinalidade == item.Codigo && i.IdAmbiente == environment.IdAmbiente).FirstOrDefault();

                    // Relies on ValidateLgpdFinality having cached this code for the environment;
                    // a missing entry throws and sends the customer to _customerFail.
                    int idFinalidade = _lgpdFinalities.Where(i => i.Codigo == item.Codigo && i.IdAmbiente == environment.IdAmbiente).FirstOrDefault().IdFinalidade;
                    finalidadesAtuais.Remove(idFinalidade);

                    if (clienteFinalidade == null)
                    {
                        clienteFinalidadeRepository.InsertClienteFinalidade(item, clienteDb, idFinalidade);
                    }
                    else if (clienteFinalidade.Consentido != item.Permitido)
                    {
                        clienteFinalidadeRepository.UpdateClienteFinalidade(item, clienteDb, idFinalidade);
                    }
                }

                //finalidades a serem removidas
                foreach (int idFinalidadeRemovida in finalidadesAtuais)
                {
                    // Inactivation passes null as the package purpose and only the stored id.
                    clienteFinalidadeRepository.InativaClienteFinalidade(null, clienteDb, idFinalidadeRemovida);
                }
            }
            catch (Exception ex)
            {
                // The document check keeps a customer already added by ValidateCustomer from being
                // listed twice.
                if (_customerFail.Where(i => i.Documento == clienteSyncPackage.Documento).FirstOrDefault() == null)
                    _customerFail.Add(clienteSyncPackage);

                new LogCustomRepository(1013, ex.Message, "ValidateCustomerFinality - " + ex.InnerException?.ToString());

            }
        }
        /// <summary>
        /// Compares the stored record with the package, collects a column/value pair for each field
        /// that differs, and writes them in one repository update; with no differences nothing is
        /// written.
        /// </summary>
        public void ValidateCustomer(ClientesVarejo clienteDb, Model.Model.Process.Cliente clienteSyncPackage, SyncPackageProcess syncPackage, ReshopEnvironment environment)
        {
            ClientesVarejoRepository clientesVarejoRepository = new ClientesVarejoRepository();
            List<UpdateClientesVarejo> listUpdateSet = new List<UpdateClientesVarejo>();
            try
            {
                // Sexo 1 maps to "M" and every other value to "F".
                var genero = clienteSyncPackage.Sexo == 1 ? "M" : "F";
                if (clienteDb.CLIENTE_VAREJO != clienteSyncPackage.Nome)
                    listUpdateSet.Add(new UpdateClientesVarejo("CLIENTE_VAREJO", clienteSyncPackage.Nome));
                if (clienteDb.RG_IE != clienteSyncPackage.Documento2)
                    listUpdateSet.Add(new UpdateClientesVarejo("RG_IE", clienteSyncPackage.Documento2));
                if (clienteDb.CARTAO_AFINIDADE != clienteSyncPackage.NumeroFidelidade)
                    listUpdateSet.Add(new UpdateClientesVarejo("CARTAO_AFINIDADE", clienteSyncPackage.NumeroFidelidade));
                if (clienteDb.ANIVERSARIO != clienteSyncPackage.DataNascimento)
                    listUpdateSet.Add(new UpdateClientesVarejo("ANIVERSARIO", clienteSyncPackage.DataNascimento.Year + "-" + clienteSyncPackage.DataNascimento.Month + "-" + clienteSyncPackage.DataNascimento.Day));
                // An empty category in the package never clears the stored one.
                if (!string.IsNullOrEmpty(clienteSyncPackage.Categoria) && clienteDb.TIPO_VAREJO != clienteSyncPackage.Categoria)
                    listUpdateSet.Add(new UpdateClientesVarejo("TIPO_VAREJO", clienteSyncPackage.Categoria));
                if (clienteDb.SEXO != genero)
                    listUpdateSet.Add(new UpdateClientesVarejo("SEXO", genero));
                if (clienteDb.PROFISSAO != clienteSyncPackage.Profissao)
                    listUpdateSet.Add(new UpdateClientesVarejo("PROFISSAO", clienteSyncPackage.Profissao));
                // Phone type 1 feeds DDD and TELEFONE, type 2 feeds DDD_CELULAR and CELULAR,
                // taking the first of each type; a missing type leaves those columns unchanged.
                Telefones telefoneFixoServer = clienteSyncPackage.Telefones.Where(i => i.TipoTelefone == 1).FirstOrDefault();
                if (telefoneFixoServer != null)
                {
                    if (clienteDb.DDD != telefoneFixoServer.Ddd)
                        listUpdateSet.Add(new UpdateClientesVarejo("DDD", telefoneFixoServer.Ddd));
                    if (clienteDb.TELEFONE != telefoneFixoServer.Telefone)
                        listUpdateSet.Add(new UpdateClientesVarejo("TELEFONE", telefoneFixoServer.Telefone));
                }
                Telefones telefoneMovelServer = clienteSyncPackage.Telefones.Where(i => i.TipoTelefone == 2).FirstOrDefault();
                if (telefoneMovelServer != null)
                {
                    if (clienteDb.DDD_CELULAR != telefoneMovelServer.Ddd)
                        listUpdateSet.Add(new UpdateClientesVarejo("DDD_CELULAR", telefoneMovelServer.Ddd));
                    if (clienteDb.CELULAR != telefoneMovelServer.Telefone)
                        listUpdateSet.Add(new UpdateClientesVarejo("CELULAR", telefoneMovelServer.Telefone));
                }
                // Only the first address is compared; the rest are ignored.
                Enderecos enderecoServer = clienteSyncPackage.Enderecos.FirstOrDefault();
                if (enderecoServer != null)
                {
                    if (clienteDb.CEP != enderecoServer.Cep)
                        listUpdateSet.Add(new UpdateClientesVarejo("CEP", enderecoServer.Cep));
                    if (clienteDb.ENDERECO != enderecoServer.Endereco.ToString())
                        listUpdateSet.Add(new UpdateClientesVarejo("ENDERECO", enderecoServer.Endereco.ToString()));
                    if (clienteDb.NUMERO != enderecoServer.Numero)
                        listUpdateSet.Add(new UpdateClientesVarejo("NUMERO", enderecoServer.Numero));
                    if (clienteDb.COMPLEMENTO != enderecoServer.Complemento)
                        listUpdateSet.Add(new UpdateClientesVarejo("COMPLEMENTO", enderecoServer.Complemento));
                    if (clienteDb.BAIRRO != enderecoServer.Bairro)
                        listUpdateSet.Add(new UpdateClientesVarejo("BAIRRO", enderecoServer.Bairro));
                    if (clienteDb.CIDADE != enderecoServer.Cidade)
                        listUpdateSet.Add(new UpdateClientesVarejo("CIDADE", enderecoServer.Cidade));
                    if (clienteDb.UF != enderecoServer.Uf)
                        listUpdateSet.Add(new UpdateClientesVarejo("UF", enderecoServer.Uf));
                    if (clienteDb.PAIS != enderecoServer.Pais)
                        listUpdateSet.Add(new UpdateClientesVarejo("PAIS", enderecoServer.Pais));
                }
                // The first Redes entry's Endereco is compared with and written to EMAIL.
                if (clienteSyncPackage.Redes.FirstOrDefault() != null)
                {
                    if (clienteDb.EMAIL != clienteSyncPackage.Redes.FirstOrDefault().Endereco)
                        listUpdateSet.Add(new UpdateClientesVarejo("EMAIL", clienteSyncPackage.Redes.FirstOrDefault().Endereco));
                }

                if (listUpdateSet.Count() > 0)
                    clientesVarejoRepository.UpdateClientesVarejo(clienteDb, listUpdateSet);
            }
            catch (Exception ex)
            {
                // Added without a duplicate check; ValidateCustomerFinality checks before adding
                // the same customer again.
                _customerFail.Add(clienteSyncPackage);
                new LogCustomRepository(1012, ex.Message, "ValidateCustomer - " + ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Records a deletion ("E") or anonymization ("A") request unless the repository reports
        /// one already exists, so repeated packages add none; Excluido wins when both flags are
        /// set.
        /// </summary>
        public void ValidateCustomerSolicitation(ClientesVarejo clienteDb, Model.Model.Process.Cliente clienteSyncPackage, ReshopEnvironment environment)
        {
            try
            {
                LgpdSolicitacaoRepository lgpdSolicitacaoRepository = new LgpdSolicitacaoRepository();
                if (!lgpdSolicitacaoRepository.SelectClienteSolicitacao(clienteDb, clienteSyncPackage, environment.IdAmbiente))
                {
                    string tipo = clienteSyncPackage.Excluido ? "E" : "A";
                    lgpdSolicitacaoRepository.InsertClienteSolicitacao(clienteDb, clienteSyncPackage, tipo, environment.IdAmbiente);
                }
            }
            catch (Exception ex)
            {
                _customerFail.Add(clienteSyncPackage);
                new LogCustomRepository(1012, ex.Message, "ValidateCustomerSolicitation - " + ex.InnerException?.ToString());
            }
        }
        /// <summary>
        /// Looks the customer up by document; on exception the error is logged and a freshly
        /// constructed ClientesVarejo is returned, so the caller's CPF_CGC check decides how the
        /// customer is routed.
        /// </summary>
        public ClientesVarejo LoadClientDb(string doc)
        {
            ClientesVarejo cliente = new ClientesVarejo();
            try
            {
                cliente = new ClientesVarejoRepository().CreateObjectClienteVarejo(doc);
            }
            catch (Exception ex)
            {
                new LogCustomRepository(1011, ex.Message, "LoadClientDb - " + ex.InnerException?.ToString());
            }
            return cliente;
        }
        /// <summary>
        /// Makes sure the environment's Novo Cadastro, Falhas and Pendentes folders exist;
        /// Directory.Exists keeps repeated calls harmless.
        /// </summary>
        public void CreateDirectory(ReshopEnvironment environment)
        {
            var pathSuccess = _directory + "Novo Cadastro\\" + environment.IdAmbiente.ToString();
            if (!System.IO.Directory.Exists(pathSuccess))
                System.IO.Directory.CreateDirectory(pathSuccess);
            new FileIOPermission(FileIOPermissionAccess.AllAccess, pathSuccess);

            var pathFail = _directory + "Falhas\\" + environment.IdAmbiente.ToString();
            if (!System.IO.Directory.Exists(pathFail))
                System.IO.Directory.CreateDirectory(pathFail);
            new FileIOPermission(FileIOPermissionAccess.AllAccess, pathFail);

            var pathProcessing = _directory + "Pendentes\\" + environment.IdAmbiente.ToString();
            if (!System.IO.Directory.Exists(pathProcessing))
                System.IO.Directory.CreateDirectory(pathProcessing);
            new FileIOPermission(FileIOPermissionAccess.AllAccess, pathProcessing);
        }
    }
}
