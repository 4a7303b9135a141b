/*
 * Wraps one HttpClient that sends JSON to a backend API and turns the replies into typed objects
 * or raw strings, blocking the caller until each exchange ends. The constructor and ChangeBaseUrl
 * reduce a URL to scheme, host and port, and each request method resolves its path against that
 * BaseUrl. The auth token lives both in _token and in the X-Api-Authorization default header, so
 * ChangeToken updates the two together. Failures are logged and turned into a default value, null
 * or false; only SendPost can rethrow, and only when asked. Dispose releases the shared
 * HttpClient, after which requests on this instance fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Melmebex.Core.Helpers;

namespace Melmebex.Core.WebHelpers
{
    public class WebApiClient : IDisposable
    {
        /// <summary>
        /// Static, so one logger serves every instance of the client.
        /// </summary>
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once in the constructor and used by every request, so its default headers
        /// (Accept, Connection: close, token) go out with each call.
        /// </summary>
        private HttpClient _webApi;
        /// <summary>
        /// Used to serialize request bodies in both ApiRequest POST/PUT overloads, and by SendPost
        /// when no settings are passed; responses are never read with it.
        /// </summary>
        private JsonSerializerSettings _serializerSettings;
        /// <summary>
        /// Mirrors the header value; only the two POST/PUT ApiRequest overloads check it before
        /// sending, while SendPost and the GET overloads send without looking at it.
        /// </summary>
        private string _token;

        /// <summary>
        /// timeout is in seconds and becomes HttpClient.Timeout for every call made through this
        /// client.
        /// </summary>
        public WebApiClient(string baseUrl, string token, bool ignoreNullValues = true, bool enumToString = true, int timeout = 30)
        {
            BaseUrl = baseUrl;
            try
            {
                var baseUrlUri = new Uri(BaseUrl);
                BaseUrl = string.Format("{0}://{1}:{2}", baseUrlUri.Scheme, baseUrlUri.Host, baseUrlUri.Port);
            }
            catch (Exception exception)
            {
                // A null or malformed baseUrl does not stop construction; the client falls back to
                // the constant server URL.
                s_logger.Error(exception, "Invalid BaseUrl : " + BaseUrl + " using default: " + Consts.MELMEBEX_SERVER_URL);
                BaseUrl = Consts.MELMEBEX_SERVER_URL;
            }
            // ServicePointManager is process-wide, so this turns off the Expect: 100-continue
            // handshake for all requests in the process, not just this client's.
            ServicePointManager.Expect100Continue = false;
			// With enumToString false, Converters is null and Json.NET writes enums as numbers;
			// with ignoreNullValues true, null properties are left out of the body.
			_serializerSettings = new JsonSerializerSettings
			{
				NullValueHandling = ignoreNullValues? NullValueHandling.Ignore : NullValueHandling.Include,
				Converters = enumToString? new List<JsonConverter>() {new StringEnumConverter()} : null
			};
            _webApi = new HttpClient();

			_webApi.Timeout = TimeSpan.FromSeconds(timeout);

			// Sends Connection: close, so each request asks the server to close the connection
			// afterwards rather than reuse it.
			_webApi.DefaultRequestHeaders.ConnectionClose = true;
            _webApi.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // With a null or empty token, no header is added and _token stays null, so the
            // POST/PUT ApiRequest overloads refuse to send until ChangeToken is called.
            if (!string.IsNullOrEmpty(token))
            {
				_token = token;
                _webApi.DefaultRequestHeaders.Add("X-Api-Authorization", token);
            }
        }

        /// <summary>
        /// The public setter stores whatever it is given; only the constructor and ChangeBaseUrl
        /// strip the path.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Change baseUrl, sets only scheme, host(FQDN) and port, striping path
        /// </summary>
        /// <param name="baseUrl">Scheme , hostname and port(optional) with path(optional) like http://server:port/path</param>
        public void ChangeBaseUrl(string baseUrl)
        {
            s_logger.Debug("Changing base url to : " + baseUrl);
            // Unlike the constructor, a URL that fails to parse leaves BaseUrl as it was instead
            // of falling back to the constant.
            try
            {
                var baseUrlUri = new Uri(baseUrl);
                BaseUrl = string.Format("{0}://{1}:{2}", baseUrlUri.Scheme, baseUrlUri.Host, baseUrlUri.Port);
                s_logger.Debug("New url base is : " + BaseUrl);
            }
            catch(Exception exception)
            {
                s_logger.Warn(exception, "Changing base url "+baseUrl+" was failed, stay on previous one : " + BaseUrl);
                return;
            }
        }

        public void ChangeToken(string token)
        {
            _token = token;
            // Removing first is needed because Add on default headers appends a value, which would
            // leave two tokens on every request.
            _webApi.DefaultRequestHeaders.Remove("X-Api-Authorization");
            _webApi.DefaultRequestHeaders.Add("X-Api-Authorization", token);
        }

        /// <summary>
        /// PUT is sent only when method equals HttpMethod.Put; any other method, GET included, is
        /// sent as POST. default(TResponse) comes back on an empty path, a null request, a missing
        /// token, any status other than 200, a send error, or bad JSON. statusCode stays NoContent
        /// when no response arrives, and responseString is filled only on the 200 path.
        /// </summary>
        public TResponse ApiRequest<TRequest, TResponse>(string relativePath, TRequest request, HttpMethod method, out string responseString, out HttpStatusCode statusCode)
        {
            statusCode = HttpStatusCode.NoContent;
            responseString = string.Empty;
            if (string.IsNullOrEmpty(relativePath))
            {
                s_logger.Warn("RelativePath : null");
                return default(TResponse);
            }
			// The cast to object lets the null test compile for an unconstrained TRequest; a
			// value-type request is never null here.
			if ((object)request == null)
            {
				s_logger.Warn("Request : null");
				return default(TResponse);
            }

			var baseUri = new Uri(BaseUrl);
            var uri = new Uri(baseUri, relativePath);

			// A token starting with this literal prefix is treated like no token, and nothing is
			// sent.
			if (string.IsNullOrEmpty(_token) || _token.StartsWith("TOKEN_PREFIX_PLACEHOLDER"))
			{
				s_logger.Warn("[{0}]{1} with null TOKEN, returning default", method, uri);
				return default(TResponse);
			}

            var requestString = JsonConvert.SerializeObject(request, _serializerSettings);
            var content = new StringContent(requestString, Encoding.UTF8, "application/json");

            // The full serialized body is written at Debug level.
            s_logger.Debug(string.Format("[{0}]{1} (TID:{2}) with body: {3}", method, uri, Thread.CurrentThread.ManagedThreadId, requestString));

            HttpResponseMessage task = null;
            try
            {
                // StartNew with an async lambda returns a task of a task: the first Result waits
                // for the outer task, the second for the HttpResponseMessage itself, blocking this
                // thread until the response or timeout.
                task = Task.Factory.StartNew(async () => method == HttpMethod.Put
                    ? await _webApi.PutAsync(uri.ToString(), content)
                    : await _webApi.PostAsync(uri.ToString(), content)).Result.Result;
                statusCode = task.StatusCode;
                // Only an exact 200 counts as success; a 201 or 204 is logged as an error and
                // gives default(TResponse), even though statusCode reports it.
                if (task.StatusCode != HttpStatusCode.OK)
                {
                    var answer = Task.Factory.StartNew(async () => await task.Content.ReadAsStringAsync()).Result.Result;
                    s_logger.Error("[{0}]{1} ; error : {2} ; answer : {3}", method, uri, task.ReasonPhrase, answer);
                    if (task != null)
                    {
                        task.Dispose();
                    }

                    return default(TResponse);
                }
            }
            catch (HttpRequestException requestException)
            {
                s_logger.Error(requestException, string.Format("[{0}]{1}", method, uri));
                if (requestException.InnerException != null)
                {
                    var webException = requestException.InnerException as WebException;
                    if (webException != null)
                    {
                        s_logger.Error(requestException, string.Format("WebException status : {0}", webException.Status));
                    }
                }

                if (task != null)
                {
                    task.Dispose();
                }

                return default(TResponse);
            }
            catch (Exception exception)
            {
                s_logger.Error(exception, string.Format("[{0}]{1}", method, uri));
                if (task != null)
                {
                    task.Dispose();
                }

                return default(TResponse);
            }

            // Reached only after a 200, so task is set here; the finally below disposes the
            // response whatever the read or parse does.
            try
            {
                responseString = Task.Factory.StartNew(async () => await task.Content.ReadAsStringAsync()).Result.Result;
                // The constructor settings are not used for responses; TypeNameHandling.None means
                // any $type entries in the JSON do not pick the created type.
                var serializerSettings = new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.None};
                s_logger.Trace("[{0}]{1} (TID:{2}) server response : {3}", method, uri, Thread.CurrentThread.ManagedThreadId, responseString);
                // A 200 with an empty body gives null for a reference-type TResponse.
                return JsonConvert.DeserializeObject<TResponse>(responseString, serializerSettings);
            }
            catch (Exception exception)
            {
				var responseType = typeof(TResponse);
				s_logger.Error(exception,
							   "[{0}]{1} deserialize json to {2} error",
                               method, uri, responseType.FullName);
                return default(TResponse);
            }
            finally
            {
                if (task != null)
                {
                    task.Dispose();
                }
            }
        }

        /// <summary>
        /// Post Request to backend API
        /// </summary>
        /// <typeparam name="TRequest">Type of request object</typeparam>
        /// <param name="method">Request method</param>
        /// <param name="relativePath"></param>
        /// <param name="request">Request object, will be serialized to json</param>
        /// <returns>Response body will be deserialized from json to <see cref="string"/> without throwing exception</returns>
        public string ApiRequest<TRequest>(string relativePath, TRequest request, HttpMethod method, out HttpStatusCode statusCode)
        {
            // Same flow as the typed overload, but returns the raw body. Checks before sending
            // return string.Empty, while a non-200 status, a send error or a failed read return
            // null; a 200 with an empty body also gives string.Empty.
            statusCode = HttpStatusCode.NoContent;
            if (string.IsNullOrEmpty(relativePath))
            {
                s_logger.Warn("RelativePath : null");
                return string.Empty;
            }
			if ((object) request == null)
            {
                s_logger.Warn("Request : null");
                return string.Empty;
            }

            var baseUri = new Uri(BaseUrl);
            var uri = new Uri(baseUri, relativePath);

			// Only null or empty is rejected here; a token with the prefix checked in the typed
			// overload is sent as is.
			if (string.IsNullOrEmpty(_token))
			{
				s_logger.Warn("[{0}] {1} null TOKEN, returning default", method, uri);
				return string.Empty;
			}

            var requestString = JsonConvert.SerializeObject(request, _serializerSettings);
            var content = new StringContent(requestString, Encoding.UTF8, "application/json");

            s_logger.Debug(string.Format("[{0}]{1} (TID:{2}) with body: {3}", method, uri, Thread.CurrentThread.ManagedThreadId, requestString));

            HttpResponseMessage answerMessage = null;
            try
            {
                answerMessage = Task.Factory.StartNew(async () => method == HttpMethod.Put
                    ? await _webApi.PutAsync(uri.ToString(), content)
                    : await _webApi.PostAsync(uri.ToString(), content)).Result.Result;
                statusCode = answerMessage.StatusCode;
                if (answerMessage.StatusCode != HttpStatusCode.OK)
                {
                    var answer = Task.Factory.StartNew(async () => await answerMessage.Content.ReadAsStringAsync()).Result.Result;
                    s_logger.Error("[{0}]{1} ; error : {2} ; answer : {3}", method, uri, answerMessage.ReasonPhrase, answer);
                    if (answerMessage != null)
                    {
                        answerMessage.Dispose();
                    }

                    return null;
                }
            }
            catch (HttpRequestException requestException)
            {
                s_logger.Error(requestException, string.Format("[{0}] {1}", method, uri));
                if (requestException.InnerException != null)
                {
                    var webException = requestException.InnerException as WebException;
                    if (webException != null)
                    {
                        s_logger.Error(requestException, string.Format("WebException status : {0}", webException.Status));
                    }
                }

                if (answerMessage != null)
                {
                    answerMessage.Dispose();
                }

                return null;
            }
            catch (Exception exception)
            {
                s_logger.Error(exception, string.Format("[{0}] {1}", method, uri));
                if (answerMessage != null)
                {
                    answerMessage.Dispose();
                }

                return null;
            }

            try
            {
                var responseString = Task.Factory.StartNew(async () => await answerMessage.Content.ReadAsStringAsync()).Result.Result;
                s_logger.Trace("[{0}]{1} (TID:{2}) server response : {3}", method, uri, Thread.CurrentThread.ManagedThreadId, responseString);
                return responseString;
            }
            catch (Exception exception)
            {
                s_logger.Error(exception, "[{0}]{1} , no response content", method, uri);
                return null;
            }
            finally
            {
                // No null check is needed: this block is reached only after the first try assigned
                // answerMessage.
                answerMessage.Dispose();
            }

        }

        /// <summary>
        /// Post Request to backend API
        /// </summary>
        /// <typeparam name="TRequest">Type of request object</typeparam>
        /// <typeparam name="TResponse">Type of Response object</typeparam>
        /// <param name="relativePath">Path to controller + action + request parameters(optional) (without url token of backend entity)</param>
        /// <param name="request">Request object, will be serialized to json</param>
		/// <param name="statusCode"></param>
		/// <param name="throwException">Throw <see cref="WebException"/> exception or <see cref="Exception"/></param>
		/// <param name="serializerSettings">With null uses: ignore null values, enum as strings</param>
        /// <param name="trace">Log request/response in trace level</param>
        /// <returns>Response body as instance of TResponse class, or default value if error</returns>
        /// <exception cref="WebException">Throws in case of communication error when throwException = true</exception>
        public TResponse SendPost<TRequest, TResponse>(string relativePath,
			TRequest request,
			out HttpStatusCode statusCode,
			bool throwException = false,
			JsonSerializerSettings serializerSettings = null,
			bool trace = true)
        {
            // Always POSTs and never checks the token. An empty relativePath posts to BaseUrl
            // itself. throwException affects only exceptions; a non-200 status still returns
            // default without throwing.
            statusCode = HttpStatusCode.NoContent;
            var baseUri = new Uri(BaseUrl);
            var uri = string.IsNullOrEmpty(relativePath) ? baseUri : new Uri(baseUri, relativePath);
            if ((object) request == null)
            {
                s_logger.Warn("Request : null");
                return default(TResponse);
            }
            // Caller-supplied settings replace the instance settings for the request body only.
            var requestString = JsonConvert.SerializeObject(request, serializerSettings ?? _serializerSettings);
            var content = new StringContent(requestString, Encoding.UTF8, "application/json");

            // trace true logs bodies at Trace, false at Debug.
            s_logger.Log(trace ? LogLevel.Trace : LogLevel.Debug, string.Format("[POST]{0} (TID:{1}) : {2}", uri, Thread.CurrentThread.ManagedThreadId, requestString));

            HttpResponseMessage task = null;
            try
            {
                task = Task.Factory.StartNew(async () => await _webApi.PostAsync(uri.ToString(), content)).Result.Result;
                statusCode = task.StatusCode;
                if (task.StatusCode != HttpStatusCode.OK)
                {
                    var answer = Task.Factory.StartNew(async () => await task.Content.ReadAsStringAsync()).Result.Result;
                    s_logger.Error("Post on {0}, Server return error code : {1}, response : {2}", uri, task.ReasonPhrase, answer);
                    if (task != null)
                    {
                        task.Dispose();
                    }
                    return default(TResponse);
                }
            }
            catch (HttpRequestException requestException)
            {
                s_logger.Error(requestException, string.Format("Post on {0}, no response from server", uri));
                if (requestException.InnerException != null)
                {
                    var webException = requestException.InnerException as WebException;
                    if (webException != null)
                    {
                        s_logger.Error(requestException, string.Format("WebException status : {0}", webException.Status));
                    }
                }
                if (task != null)
                {
                    task.Dispose();
                }
                // throw; rethrows the original exception with its stack trace after logging and
                // disposing.
                if (throwException) throw;
                return default(TResponse);
            }
            catch (Exception exception)
            {
                s_logger.Error(exception, string.Format("Post on {0}, error occured", uri));
                if (task != null)
                {
                    task.Dispose();
                }
                if (throwException) throw;
                return default(TResponse);
            }

            try
            {
                var result = Task.Factory.StartNew(async () => await task.Content.ReadAsStringAsync()).Result.Result;
                s_logger.Log(trace ? LogLevel.Trace : LogLevel.Debug, string.Format("Post on {0} response : {1}", uri, result));
                // Parsed with Json.NET defaults; neither serializerSettings nor the instance
                // settings apply to the response.
                return JsonConvert.DeserializeObject<TResponse>(result);
            }
            catch (Exception exception)
            {
                var responseType = typeof(TResponse);
                s_logger.Error(exception, "Post on {0}, deserialize json to {1} error", uri, responseType.FullName);
                if (throwException) throw;
                return default(TResponse);
            }
			finally
			{
				// Reached only after a 200, so task is not null here.
				task.Dispose();
			}
        }

		/// <summary>
		/// Gets resource form backend API
		/// </summary>
		/// <typeparam name="TResponse"></typeparam>
		/// <param name="path"></param>
		/// <param name="statusCode">Returns Server Result <see cref="HttpStatusCode"/></param>
		/// <param name="logUrl">Url to log, token will be droped</param>
		/// <returns>Object of <see cref="TResponse"/> type or null</returns>
		public TResponse ApiRequest<TResponse>(string path, out HttpStatusCode? statusCode, string logUrl = null)
        {
            // null means no response was received (empty path or an exception before a reply),
            // unlike the POST/PUT overloads, which report NoContent.
            statusCode = null;
			if (string.IsNullOrEmpty(path))
			{
				s_logger.Warn("Path : null");
				return default(TResponse);
			}
            var uri = new Uri(BaseUrl);
            var newUri = new Uri(uri, path);
			// When logUrl is given, every log line shows it with a fixed masked token marker in
			// place of newUri, so the real request URI is not written to the log.
			s_logger.Debug(string.Format("GET {0} (TID:{1})", string.IsNullOrEmpty(logUrl) ? newUri.ToString() : "URL:" + logUrl + ",TOKEN:***SECURED***" , Thread.CurrentThread.ManagedThreadId));
			HttpResponseMessage task = null;
            try
            {
				// GET sends no body and does no token check; the default token header still goes
				// out if set.
				task = Task.Factory.StartNew(async () => await _webApi.GetAsync(newUri)).Result.Result;
                statusCode = task.StatusCode;
                if (task.StatusCode != HttpStatusCode.OK)
                {
                    s_logger.Error("Failed GET Request : " + (string.IsNullOrEmpty(logUrl) ? newUri.ToString() : "URL:" + logUrl + ",TOKEN:***SECURED***") +
                                   ", error code : " + task.ReasonPhrase + ", answer: " + task.Content.ReadAsStringAsync().Result + " Return : Default");
                    if (task != null)
                    {
                        task.Dispose();
                    }
                    return default(TResponse);
                }
            }
            catch (HttpRequestException requestException)
            {
				s_logger.Error(requestException, "Failed GET Request : " + (string.IsNullOrEmpty(logUrl) ? newUri.ToString() : "URL:" + logUrl + ",TOKEN:***SECURED***") +
                               ", no answer from server : Return : Default");
                if (requestException.InnerException != null)
                {
                    var webException = requestException.InnerException as WebException;
                    if (webException != null)
                    {
                        s_logger.Error(requestException, string.Format("WebException status : {0}", webException.Status));
                    }
                }
                if (task != null)
                {
                    task.Dispose();
                }
                return default(TResponse);
            }
            catch (Exception exception)
            {
				s_logger.Error(exception, "Failed GET Request : " + (string.IsNullOrEmpty(logUrl) ? newUri.ToString() : "URL:" + logUrl + ",TOKEN:***SECURED***") +
                               ", no answer from server : Return : Default");
                if (task != null)
                {
                    task.Dispose();
                }
                return default(TResponse);
            }
            try
            {
                var result = Task.Factory.StartNew(async () => await task.Content.ReadAsStringAsync()).Result.Result;
				s_logger.Trace("GET Response from : {0} (TID:{1}), result = {2}", (string.IsNullOrEmpty(logUrl) ? newUri.ToString() : "URL:" + logUrl + ",TOKEN:***SECURED***"), Thread.CurrentThread.ManagedThreadId, result);
                // Deserialized with Json.NET defaults, as in SendPost.
                return JsonConvert.DeserializeObject<TResponse>(result);
            }
            catch (Exception exception)
            {
                var responseType = typeof(TResponse);
                s_logger.Error(exception, "Extract resource from : " + (string.IsNullOrEmpty(logUrl) ? newUri.ToString() : "URL:" + logUrl + ",TOKEN:***SECURED***") + ", failed to convert" +
                    responseType.FullName
                 );
                return default(TResponse);
            }
			finally { if (task != null) { task.Dispose(); } }
        }

        /// <summary>
        /// Gets resource form backend API
        /// </summary>
        /// <typeparam name="TResponse"></typeparam>
        /// <param name="path"></param>
        /// <param name="logUrl">Url to log, token will be droped</param>
        /// <returns>Object of <see cref="TResponse"/> type or null</returns>
        public TResponse ApiRequest<TResponse>(string path, string logUrl = null)
        {
            // Convenience form for callers that do not need the status; failures still show only
            // as default(TResponse).
            HttpStatusCode? statusCode;
            return this.ApiRequest<TResponse>(path, out statusCode, logUrl);
        }

		/// <summary>
		/// </summary>
		/// <param name="url">Full url to download</param>
		/// <param name="destinationPath"></param>
		/// <returns>If success true</returns>
		public bool DownloadFile(Uri url, string destinationPath)
        {
            // Declared outside the try so the finally can dispose it on every path, including
            // early return and exceptions.
            HttpResponseMessage response = null;
			try
			{
                s_logger.Debug(string.Format("Downloading file : {0} to {1}", url, destinationPath));
		        using (var cancellationTokenSource = new CancellationTokenSource())
		        {
		            // One 20-minute limit for the whole download: the timer cancels the token,
		            // which stops both waiting for headers and copying the body.
		            var downloadTimeout = TimeSpan.FromMinutes(20);

		            // AutoReset false makes the timer fire at most once.
		            using (var timer = new System.Timers.Timer(downloadTimeout.TotalMilliseconds) {AutoReset = false, Enabled = true})
		            {
		                timer.Elapsed += (e, timerEventArgs) => cancellationTokenSource.Cancel();

		                // ResponseHeadersRead completes once headers arrive, so the body is
		                // streamed to disk instead of buffered in memory; the lambda returns a
		                // Task, hence the double Result.
		                response = Task.Factory.StartNew(() => _webApi.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token), cancellationTokenSource.Token).Result.Result;

		                if (response != null)
		                {
		                    // A non-success status is logged at Info only, then falls through to
		                    // the warning and false.
		                    if (!response.IsSuccessStatusCode)
		                    {
		                        s_logger.Info($"Response Status Code {response.StatusCode} Reason: {response.ReasonPhrase}");
		                    }
		                    else
		                    {
		                        // CreateNew throws if destinationPath exists, which the general
		                        // catch turns into false; a copy that fails part way leaves the
		                        // partial file, so a later call to the same path fails the same
		                        // way.
		                        using (var httpPackageStream = new FileStream(destinationPath, FileMode.CreateNew))
		                        {
		                            var contentStream = response.Content.ReadAsStreamAsync().Result;
		                            // 81920 is the buffer size in bytes; Wait blocks until the
		                            // copy ends, and a cancellation from the timer surfaces as an
		                            // exception caught below.
		                            contentStream.CopyToAsync(httpPackageStream, 81920, cancellationTokenSource.Token).Wait();
		                            // Stopping the timer keeps it from cancelling the token after
		                            // the file is complete.
		                            timer.Stop();
		                            return true;
		                        }
		                    }
		                }
		            }
		        }
		        // Reached after a non-success status, or if no response object was produced.
		        s_logger.Warn("File was not downloaded");
		        return false;
		    }
		    catch (HttpRequestException exception)
		    {
		        s_logger.Error(exception, $"File Download error file:{url}");

		        if (exception.InnerException != null)
		        {
		            var webException = exception.InnerException as WebException;
		            if (webException != null)
		            {
		                s_logger.Error(exception, $"WebException status:{webException.Status}");
		            }
		        }
		        return false;
		    }
		    catch (Exception exception)
		    {
		        s_logger.Error(exception, $"File Download error file:{url}");
		        return false;
		    }
		    finally
		    {
		        if (response != null) response.Dispose();
		    }
		}

	    /// <summary>
	    /// Disposes the shared HttpClient; any exception is logged as a warning instead of escaping
	    /// Dispose.
	    /// </summary>
	    public void Dispose()
        {
            try
            {
                _webApi?.Dispose();
            }
            catch (Exception exception)
            {
                s_logger.Warn(exception, "Dispose() error");
            }
        }
    }
}
