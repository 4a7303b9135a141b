/*
 * Sends a JSON body by HTTP POST to a path under a fixed scheme-host-port root and turns the JSON
 * reply into a typed result. The constructor cuts the given url down to that root and keeps
 * default serializer settings. Execute creates a new HttpClient on each call, posts, blocks until
 * the reply arrives and deserializes it. Failures are logged and, unless throwError is set, end in
 * default(TResponse), with the status passed back through the out parameter.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog;

namespace Melmebex.FiscalRegister.Mercury
{
    internal class BaseRequest : IHttpRequest
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const int DefaultTimeout = 10000;

        /// <summary>
        /// Default settings for serializing request bodies, which leave null properties out of the
        /// JSON; they are not used when reading replies.
        /// </summary>
        private JsonSerializerSettings _jsonSerializerSettings;

        private string _baseUrl;
        public string BaseUrl
        {
            get { return _baseUrl; }
            set { _baseUrl = value; }
        }


        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="url">Абсолютный адрес API</param>
        public BaseRequest(string url)
        {
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            var uri = new Uri(url);

            // Path, query and fragment of the given url are dropped, so resources passed to
            // Execute resolve from the server root; a port is always written, e.g. 80 for an http
            // url given without one.
            _baseUrl = string.Format(@"{0}://{1}:{2}", uri.Scheme, uri.Host, uri.Port);

            // в .NET 4.0 для HTTP-клиента нужно указать следующий параметр.
            // иначе будет долгая (3.5 с) задержка перед отправкой данных.
            // @see http://blogs.msdn.com/b/njliu/archive/2010/11/30/http-protocol-error-417-on-post-requests-when-using-net-4-client-api.aspx
            ServicePointManager.Expect100Continue = false;
        }

        public TResponse Execute<TBody, TResponse>(
            string resource,
            TBody body,
            out HttpStatusCode httpStatusCode,
            bool throwError = false,
            JsonSerializerSettings serializerSettings = null,
            bool verbose = true,
            int? timeoutMS = null)
        {
            using (var client = new HttpClient())
            {
                // The timeout covers the whole POST; without timeoutMS it is 10000 ms.
                client.Timeout = TimeSpan.FromMilliseconds(timeoutMS ?? DefaultTimeout);
                // Callers see BadRequest (400) whenever no reply status was received, e.g. for a
                // null body or an exception before the response.
                httpStatusCode = HttpStatusCode.BadRequest;

                // Only a null reference body is caught here; nothing is sent and the result is
                // default(TResponse).
                if (body == null)
                {
                    Logger.Warn("Body is null!");
                    return default(TResponse);
                }

                var serialized = JsonConvert.SerializeObject(body, serializerSettings ?? _jsonSerializerSettings);
                var url = new Uri(BaseUrl);
                var content = new StringContent(serialized, Encoding.UTF8);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                // An empty or null resource posts to the root itself; otherwise resource is
                // resolved relative to the root.
                var resourceUri = string.IsNullOrEmpty(resource) ? url : new Uri(url, resource);

                HttpResponseMessage responseMessage = null;

                // verbose picks Trace instead of Debug for the request and reply logging.
                Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, string.Format("Execute Request. Server URL: {0}. Thread: {1}. Request body: {2}", resourceUri, Thread.CurrentThread.ManagedThreadId, serialized));

                try
                {
                    // StartNew yields a task that wraps PostAsync's task, and the two Result calls
                    // block this thread until the response arrives.
                    responseMessage = Task.Factory.StartNew(() => client.PostAsync(resourceUri.ToString(), content)).Result.Result;
                    httpStatusCode = responseMessage.StatusCode;

                    // Any status other than 200, including other 2xx codes, ends the call with
                    // default(TResponse) after logging the error body; throwError does not apply
                    // on this path.
                    if (responseMessage.StatusCode != HttpStatusCode.OK)
                    {
                        var errorBody = Task.Factory.StartNew(() => responseMessage.Content.ReadAsStringAsync()).Result.Result;
                        Logger.Error("Request to URL {0} failed: {1}. Response: {2}", resourceUri, responseMessage.ReasonPhrase, errorBody);
                        responseMessage.Dispose();
                        return default(TResponse);
                    }
                }
                catch (HttpRequestException ex)
                {
                    Logger.Error(ex, string.Format("Error request to URL: {0}", resourceUri));

                    if (ex.InnerException != null)
                    {
                        var webException = ex.InnerException as WebException;
                        if (webException != null)
                            Logger.Error(ex, string.Format("Web exception status: {0}", webException.Status));
                    }

                    if (responseMessage != null)
                        responseMessage.Dispose();

                    // With throwError the exception reaches the caller after logging and disposal;
                    // otherwise the failure shows only in the log and the default result.
                    if (throwError)
                        throw;
                    return default(TResponse);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, string.Format("Error request to URL: {0}", resourceUri));

                    if (responseMessage != null)
                        responseMessage.Dispose();

                    if (throwError)
                        throw;
                    return default(TResponse);
                }

                try
                {
                    var response = Task.Factory.StartNew(() => responseMessage.Content.ReadAsStringAsync()).Result.Result;

                    Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, string.Format("Server URL: {0}. Response body: {1}", resourceUri, response));

                    // The reply is read with Newtonsoft's default settings, not the ones used for
                    // the request.
                    return JsonConvert.DeserializeObject<TResponse>(response);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Can not parse response from URL: {0}. Response type: {1}", resourceUri, typeof(TResponse).FullName);
                    if (throwError)
                        throw;
                    return default(TResponse);
                }
                finally
                {
                    // Runs after both a successful parse and a parse failure, so the response is
                    // disposed on every path that reaches this block.
                    responseMessage.Dispose();
                }
            }
        }
    }
}
