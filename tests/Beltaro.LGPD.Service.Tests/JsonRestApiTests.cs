/*
 * Exercises JsonRestApi's Get and Post against an HttpListener on a free loopback port. Answer
 * records each request and shapes the reply by path: /lento waits 3 s, /lista returns an array,
 * /pedacos is sent chunked, /nada returns 404, and any other path returns {"A":1}. The last test
 * starts a separate raw TLS server that uses a self-signed certificate made with openssl, and
 * checks that ignoreSSL reaches it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Beltaro.LGPD.Service.ApplicationService.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Beltaro.LGPD.Service.Tests
{
    /// <summary>JsonRestApi, through which the service logs in, against a local HTTP listener.</summary>
    public class JsonRestApiTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Each entry is the path, the X-Loja header and the content type of one request, in
        /// arrival order, used to count requests and check headers.
        /// </summary>
        private readonly ConcurrentQueue<(string Path, string Header, string ContentType)> _received = new ConcurrentQueue<(string, string, string)>();
        private readonly string _url;

        public JsonRestApiTests()
        {
            // Binding port 0 lets the OS pick a free port. The probe is released so the
            // HttpListener can claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(_url);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    // Each request is answered on its own task, so the 3 s /lento reply does not
                    // hold up the accept loop, which runs until Dispose closes the listener.
                    Task.Run(() => Answer(context));
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            _received.Enqueue((path, context.Request.Headers["X-Loja"], context.Request.ContentType));
            var response = context.Response;
            var body = "{\"A\":1}";
            if (path == "/lento")
                Thread.Sleep(3000);
            if (path == "/lista")
                body = "[1,2]";
            if (path == "/pedacos")
                response.SendChunked = true;
            if (path == "/nada")
                response.StatusCode = 404;
            var data = Encoding.UTF8.GetBytes(body);
            // The length is set only for non-chunked replies. A /pedacos reply goes out without
            // it, so the client has to read chunks to the end.
            if (!response.SendChunked)
                response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        public void Dispose() => _listener.Close();

        [Fact]
        public void Post_sends_one_request_with_the_callers_headers_content_type_and_timeout()
        {
            var headers = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("X-Loja", "7") };

            var result = new JsonRestApi().Post(_url + "eco", new { A = 1 }, false, headers, 60000, false, "text/plain");
            // Gives a repeated or second request time to reach the queue, so the next assertion
            // proves exactly one request was sent.
            Thread.Sleep(300);

            Assert.Equal("{\"A\":1}", result);
            // The expected content type shows that Post appends "; charset=utf-8" to the caller's
            // type.
            Assert.Equal(new[] { ("/eco", "7", "text/plain; charset=utf-8") }, _received.ToArray());
            // /lento answers after 3000 ms, well past the 500 ms timeout, so Post must throw.
            Assert.ThrowsAny<Exception>(() => new JsonRestApi().Post(_url + "lento", new { A = 1 }, timeout: 500));
        }

        [Fact]
        public void Get_returns_array_and_chunked_bodies_and_an_error_status_as_status_and_body()
        {
            var api = new JsonRestApi();

            Assert.Equal(new[] { 1, 2 }, JArray.Parse(api.Get(_url + "lista")).Values<int>());
            Assert.Equal(1, (int)JObject.Parse(api.Get(_url + "pedacos"))["A"]);
            // A 404 does not throw. The status name, a hyphen and the body come back as one
            // string.
            Assert.Equal("NotFound-{\"A\":1}", api.Get(_url + "nada"));
        }

        [Fact]
        public void IgnoreSSL_reaches_a_server_with_a_self_signed_certificate()
        {
            var pfx = Path.Combine(Path.GetTempPath(), "lgpd-tls-" + Guid.NewGuid().ToString("N"));
            // The first command makes a one-day self-signed RSA certificate for CN 127.0.0.1. The
            // second exports it to a PKCS#12 file with an empty password, which X509Certificate2
            // opens below.
            foreach (var arguments in new[] { $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout {pfx}.key -out {pfx}.crt", $"pkcs12 -export -in {pfx}.crt -inkey {pfx}.key -out {pfx} -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1" })
                using (var openssl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
                {
                    // stderr is drained before WaitForExit so openssl cannot block on a full pipe.
                    openssl.StandardError.ReadToEnd();
                    openssl.WaitForExit();
                }
            var certificate = new X509Certificate2(pfx, "");
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var url = $"https://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/";
            Task.Run(() =>
            {
                while (true)
                {
                    using (var client = server.AcceptTcpClient())
                    using (var tls = new SslStream(client.GetStream()))
                    {
                        try
                        {
                            tls.AuthenticateAsServer(certificate);
                            var head = new StringBuilder();
                            while (!head.ToString().EndsWith("\r\n\r\n"))
                                head.Append((char)tls.ReadByte());
                            // The body length comes from the header, e.g. "Content-Length: 7\r" →
                            // Substring(15) = " 7\r" → 7, with whitespace tolerated by int.Parse.
                            // It is 0 when the header is absent.
                            var length = head.ToString().Split('\n').Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(l => int.Parse(l.Substring(15))).FirstOrDefault();
                            if (length > 0)
                                tls.Read(new byte[length], 0, length);
                            // The reply has a fixed 7-byte body and closes the connection, so each
                            // client call uses a new connection.
                            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 7\r\nConnection: close\r\n\r\n{\"A\":1}");
                            tls.Write(reply, 0, reply.Length);
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            });

            try
            {
                Assert.Equal(1, (int)JObject.Parse(new JsonRestApi().Get(url, ignoreSSL: true))["A"]);
                Assert.Equal("{\"A\":1}", new JsonRestApi().Post(url, new { A = 1 }, ignoreSSL: true));
            }
            finally
            {
                // Stopping the listener makes AcceptTcpClient throw, which ends the otherwise
                // endless accept loop.
                server.Stop();
            }
        }
    }
}
