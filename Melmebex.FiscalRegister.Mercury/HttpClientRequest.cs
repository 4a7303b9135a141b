/*
 * Carries the same JSON request and reply over a raw TCP connection instead of HTTP. The
 * serialized body is written behind a 4-byte big-endian length prefix, and the reply is collected
 * until its own length prefix is satisfied or the timeout passes. Only the host and port of the
 * resolved url are used. The collected bytes are decoded as text, passed to NormalizeResponse to
 * cut away the prefix bytes before the JSON object, and then deserialized. httpStatusCode is not a
 * real HTTP status: it stays BadRequest on failure and becomes OK once NormalizeResponse returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog;

namespace Melmebex.FiscalRegister.Mercury
{
    internal class HttpClientRequest : IHttpRequest
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const int DefaultTimeout = 10000;
        /// <summary>
        /// Fixed limit in ms for connecting and for each write; timeoutMS does not change it.
        /// </summary>
        private const int IoTimeout = 1000;

        private JsonSerializerSettings _jsonSerializerSettings;

        private string _baseUrl;
        public string BaseUrl
        {
            get { return _baseUrl; }
            set { _baseUrl = value; }
        }

        public HttpClientRequest(string url)
        {
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            var uri = new Uri(url);

            _baseUrl = string.Format(@"{0}://{1}:{2}", uri.Scheme, uri.Host, uri.Port);

            // This is a process-wide static setting, so constructing this class changes it for
            // every ServicePoint-based HTTP request in the process.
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
            httpStatusCode = HttpStatusCode.BadRequest;

            if (body == null)
            {
                Logger.Warn("Body is null!");
                return default(TResponse);
            }

            var serialized = JsonConvert.SerializeObject(body, serializerSettings ?? _jsonSerializerSettings);
            var url = new Uri(BaseUrl);
            var resourceUri = string.IsNullOrEmpty(resource) ? url : new Uri(url, resource);

            var response = string.Empty;

            Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, "Execute Request. Thread: {0}. BaseUrl: {1} Request body: {2}", Thread.CurrentThread.ManagedThreadId, resourceUri, serialized);

            try
            {
                // Sets both the overall wait for the reply and the socket read timeout; it is
                // 10000 ms when timeoutMS is null.
                int timeout = timeoutMS ?? DefaultTimeout;

                using (var client = new TcpClient())
                {
                    var connectResult = client.BeginConnect(resourceUri.Host, resourceUri.Port, null, null);
                    // Waits at most IoTimeout (1000 ms) for the connection; if it runs out, the
                    // outer catch logs and then returns default or rethrows.
                    var connected = connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(IoTimeout));
                    if (!connected)
                        throw new Exception("Connection timeout");

                    client.ReceiveTimeout = timeout;
                    byte[] data;
                    data = Encoding.UTF8.GetBytes(serialized);
                    // BitConverter gives host byte order, and reversing it gives big-endian on a
                    // little-endian host, e.g. a 300-byte body gets the prefix 00 00 01 2C.
                    byte[] len = BitConverter.GetBytes(data.Length).Reverse().ToArray();
                    client.SendTimeout = IoTimeout;
                    using (NetworkStream stream = client.GetStream())
                    {
                        stream.WriteTimeout = IoTimeout;
                        stream.Write(len, 0, len.Length);
                        stream.Write(data, 0, data.Length);

                        Stopwatch sw = new Stopwatch();
                        MemoryStream str = new MemoryStream();
                        stream.ReadTimeout = timeout;
                        sw.Start();

                        // Polls every 5 ms and drains whatever bytes are available in 32-byte
                        // chunks, until the reply is complete or timeout ms have passed; after a
                        // timeout, whatever arrived is still parsed.
                        while (sw.ElapsedMilliseconds < timeout)
                        {
                            while (stream.DataAvailable)
                            {
                                Byte[] buffer = new Byte[32];

                                int bytes = stream.Read(buffer, 0, buffer.Length);

                                str.Write(buffer, 0, bytes);
                            }

                            // ответ сервиса, как и запрос: 4 байта длины (big-endian), затем JSON этой длины
                            var current = str.ToArray();

                            // The reply is complete once at least 4 bytes exist and the bytes
                            // after them reach the declared length, e.g. prefix 00 00 00 20 needs
                            // 36 bytes in total; len.Length (4) is reused as the reply's prefix
                            // size.
                            if (current.Length >= len.Length && current.Length - len.Length >= BitConverter.ToInt32(current.Take(len.Length).Reverse().ToArray(), 0))
                            {
                                break;
                            }

                            Thread.Sleep(5);
                        }

                        try
                        {
                            // The decoded text still holds the 4 prefix bytes as characters, and
                            // NormalizeResponse removes them.
                            response = Encoding.UTF8.GetString(str.ToArray());

                            Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, "Thread: {0}. Server URL: {1} Response body: {2}", Thread.CurrentThread.ManagedThreadId, resourceUri, response);

                            var normalized = NormalizeResponse(response, throwError);

                            Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, "Thread: {0}. Server URL: {1} Normalized response body: {2}", Thread.CurrentThread.ManagedThreadId, resourceUri, normalized);

                            // This is set before deserialization, so a parse failure below still
                            // leaves OK in the out parameter.
                            httpStatusCode = HttpStatusCode.OK;

                            return JsonConvert.DeserializeObject<TResponse>(normalized);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Can not parse response: {0}. Response type: {1}", response, typeof(TResponse).FullName);
                            if (throwError)
                                throw;
                            return default(TResponse);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection, write and read failures land here, and so do exceptions rethrown
                // from the inner catch when throwError is set; those are therefore logged twice.
                Logger.Error(ex, "Error request to URL: {0}. Response: {1}", resourceUri, string.IsNullOrEmpty(response) ? "" : "`" + response + "`");

                if (throwError)
                    throw;
                return default(TResponse);
            }
        }

        /// <summary>
        /// Returns the text from the first single '{' onward. It returns null, or throws
        /// ArgumentException when throwError is set, if the text is empty after trimming or has no
        /// '{'.
        /// </summary>
        private string NormalizeResponse(string response, bool throwError)
        {
            var resp = response;

            // Trimming spaces, line breaks, tabs and NUL also strips the zero high bytes of a
            // small length prefix.
            var trimmed = resp == null ? null : resp.Trim(' ', '\r', '\n', '\t', '\0');
            var result = trimmed;

            if (string.IsNullOrEmpty(result))
            {
                Logger.Warn("Response is empty!");
                if (throwError)
                    throw new ArgumentException("Response is empty!");
                return null;
            }

            var start = result.IndexOf('{');
            if (start < 0)
            {
                Logger.Warn("Response does not contain JSON: `" + result + "`");
                if (throwError)
                    throw new ArgumentException("Response is not valid JSON!");
                return null;
            }

            // Text that already starts with a single '{' is returned unchanged.
            if (start == 0 && result[1] != '{')
                return result;

            result = result.Substring(start);

            // Drops leading characters until a '{' is not followed by another '{'. A 123-byte
            // reply has the prefix byte 0x7B, which decodes as '{', so the text starts with two
            // braces and this loop removes the first.
            while (true)
            {
                if (result[0] == '{' && result[1] != '{')
                    return result;

                result = result.Substring(1);

                // With fewer than two characters left, no usable object was found.
                if (result.Length < 2)
                {
                    Logger.Warn("Can not normalize response: " + response);
                    if (throwError)
                        throw new ArgumentException("Response is not valid JSON!");
                    return null;
                }
            }
        }
    }
}
