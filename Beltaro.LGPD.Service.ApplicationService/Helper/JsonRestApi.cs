/*
 * Sends synchronous JSON HTTP requests and returns each reply as a string. The Post, Get, Put,
 * Delete and Patch methods all feed one helper. That helper sends POST through HttpClient and
 * every other method through HttpWebRequest. A successful POST reply is returned as received,
 * while a successful reply to any other method is parsed as JSON and returned re-formatted. An
 * error reply that reaches the caller with a body comes back as "status-body" text instead of an
 * exception. Failures with no server reply are thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beltaro.LGPD.Service.ApplicationService.Helper
{
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    public class JsonRestApi
    {
        /// <summary>
        /// COM clients create the class through a public parameterless constructor.
        /// </summary>
        public JsonRestApi()
        {

        }
        /// <summary>
        /// An HttpWebRequest is built on every call, but only non-POST calls send it. The token
        /// flag matters only for POST. The timeout is in milliseconds on both paths, so the default
        /// of 60000 gives 60 seconds.
        /// </summary>
        private async Task<string> HttpRequestHelper(string type, string uri, object data, IList<KeyValuePair<string, string>> headers, int timeout, string contentType, bool ignoreSSL, bool token = false)
        {
            string json = string.Empty;
            string content = string.Empty;
            byte[] buffer = new byte[0];

            // This sets the allowed TLS versions on the process-wide ServicePointManager, so each
            // call changes them for all later HttpWebRequest traffic in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = type;
            request.ContentType = contentType;
            request.Timeout = timeout;
            request.Accept = "application/json";
            if (ignoreSSL)
            {
                request.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => true;
            }

            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            // A POST is sent through HttpClient below, so only the other methods write their body here.
            if (data != null && !type.Equals("POST"))
            {
                json = JsonConvert.SerializeObject(data);
                buffer = Encoding.UTF8.GetBytes(json);
                // ContentLength has to be set before the request stream is opened, because
                // HttpWebRequest fixes the header once writing starts.
                request.ContentLength = buffer.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(buffer, 0, buffer.Length);
                }
            }

            if (data == null && type.Equals("POST"))
            {
                request.ContentLength = 0;
            }

            try
            {
                if (type.Equals("POST"))
                {
                    HttpClientHandler handler = new HttpClientHandler();
                    if (ignoreSSL)
                    {
                        handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, sslPolicyErrors) => true;
                    }

                    // Disposing the HttpClient also disposes the handler passed to it, so both
                    // last for one POST only.
                    using (HttpClient httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout) })
                    {
                        if (headers != null)
                        {
                            foreach (KeyValuePair<string, string> header in headers)
                            {
                                // DefaultRequestHeaders rejects content headers such as
                                // Content-Type, so the content type comes from the StringContent
                                // instead.
                                httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                            }
                        }

                        json = data == null ? "" : JsonConvert.SerializeObject(data);
                        HttpResponseMessage response;

                        // With token set, data must already be an HttpContent, such as form
                        // content, and it is posted unchanged. Any other non-null type makes the
                        // cast throw InvalidCastException.
                        if (token)
                        {
                            response = httpClient.PostAsync(uri, (HttpContent)data).Result;
                        }
                        else
                        {
                            response = httpClient.PostAsync(uri, new StringContent(json, Encoding.UTF8, contentType)).Result;
                        }

                        using (response)
                        {
                            // A non-success reply is returned, not thrown, as the status name, a
                            // dash and the body. A 404 with body {"e":1} gives NotFound-{"e":1},
                            // so callers must inspect the text to spot failures.
                            if (!response.IsSuccessStatusCode)
                            {
                                var status = response.StatusCode.ToString();
                                var str = await response.Content.ReadAsStringAsync();
                                content = $"{status}-{str}";
                                return content;
                            }

                            // A success body is returned exactly as received, without the JSON
                            // re-formatting the other methods apply.
                            return await response.Content.ReadAsStringAsync();
                        }
                    }
                }

                // On the non-POST path, GetResponse throws WebException for error statuses, and
                // the catch below turns that into the same status-body text.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // ContentLength is -1 when the body comes chunked.
                    if (response.ContentLength != 0)
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            // Parsing and then calling ToString returns the JSON indented, so
                            // {"a":1} comes back spread over several lines. A body that is not
                            // JSON throws JsonReaderException to the caller, since only
                            // WebException is caught.
                            return JToken.Parse(reader.ReadToEnd()).ToString();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // An error status is returned as the POST returns it, "status-body"; a failure with
                // no answer from the server is thrown to the caller.
                if (ex.Response == null)
                {
                    throw;
                }

                using (var response = (HttpWebResponse)ex.Response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    content = $"{response.StatusCode}-{reader.ReadToEnd()}";
                }
            }

            // This is reached with content still empty when a non-POST success reply has a
            // zero-length body, or with the status-body text set by the catch.
            return content;
        }

        public string Post(string uri, object data, bool token = false, IList<KeyValuePair<string, string>> headers = null, int timeout = 60000, bool dataJson = false, string contentType = "application/json", bool ignoreSSL = false)
        {
            // This blocks the calling thread until the helper finishes, which makes every public
            // method synchronous.
            return HttpRequestHelper("POST", uri, data, headers, timeout, contentType, ignoreSSL, token).GetAwaiter().GetResult();
        }

        public string Get(string uri, IList<KeyValuePair<string, string>> headers = null, int timeout = 60000, string contentType = "application/json", bool ignoreSSL = false)
        {
            // Get passes no data, so it never writes a request body.
            return HttpRequestHelper("GET", uri, null, headers, timeout, contentType, ignoreSSL).GetAwaiter().GetResult();
        }

        public string Put(string uri, object data, IList<KeyValuePair<string, string>> headers = null, int timeout = 60000, string contentType = "application/json", bool ignoreSSL = false)
        {
            return HttpRequestHelper("PUT", uri, data, headers, timeout, contentType, ignoreSSL).GetAwaiter().GetResult();
        }

        public string Delete(string uri, object data, IList<KeyValuePair<string, string>> headers = null, int timeout = 60000, string contentType = "application/json", bool ignoreSSL = false)
        {
            // Delete serializes data into the request body, the same way Put and Patch do.
            return HttpRequestHelper("DELETE", uri, data, headers, timeout, contentType, ignoreSSL).GetAwaiter().GetResult();
        }

        public string Patch(string uri, object data, IList<KeyValuePair<string, string>> headers = null, int timeout = 60000, string contentType = "application/json", bool ignoreSSL = false)
        {
            return HttpRequestHelper("PATCH", uri, data, headers, timeout, contentType, ignoreSSL).GetAwaiter().GetResult();
        }
    }
}
