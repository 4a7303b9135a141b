/*
 * Runs a small HTTP endpoint on localhost that lets a remote side ask for commands. The endpoint
 * sits at the configured port under /pull_commands. StartWebServer runs a blocking accept loop on
 * a background task and hands each request to its own task. A GET to exactly /pull_commands is
 * answered 200 and then raises CommandRequestReceived. Other requests get 501, and a handling
 * exception gets 500 with the exception as JSON. StopWebServer and RaiseCommandRequest share the
 * listener object as a lock, and Dispose stops the server before closing the listener.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;

namespace Melmebex.BusinessLogic.RemoteCommands
{
    public class RemoteCommandsWebServer : IDisposable
    {
        #region Constants

        /// <summary>
        /// Used both to build the listener prefix and for the exact path check, so
        /// "/pull_commands?x=1" matches (the query isn't part of AbsolutePath) but
        /// "/pull_commands/x" gets 501.
        /// </summary>
        private const string ENDPOINT_URI = "/pull_commands";
        private const int DEFAULT_PORT = 8888;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Fields

        private readonly HttpListener _httpListener;
        /// <summary>
        /// Volatile because it is written by StopWebServer on one thread and read by the accept
        /// loop on another.
        /// </summary>
        private volatile bool _stopRequested;
        private int _port;
        /// <summary>
        /// Backing delegate of CommandRequestReceived, replaced as a whole by the accessors rather
        /// than mutated.
        /// </summary>
        private EventHandler _commandRequestReceived;
        private Task _webServerTask;

        #endregion

        #region Properties

        /// <summary>Обработчик события запроса сервера удаленного управления на получение команды.</summary>
        public event EventHandler CommandRequestReceived
        {
            add
            {
                // Lock-free add: build the combined delegate from the snapshot and publish it only
                // if the field still holds that snapshot, else retry with the value another thread
                // wrote.
                EventHandler priorHandler = _commandRequestReceived;
                EventHandler handler;
                do
                {
                    handler = priorHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Combine(handler, value);
                    // Combining with null returns the same delegate, so nothing needs to be
                    // written.
                    if (handler == newHandler)
                        return;
                    priorHandler = System.Threading.Interlocked.CompareExchange(ref _commandRequestReceived, newHandler, handler);
                }
                while (priorHandler != handler);
            }
            remove
            {
                EventHandler priorHandler = _commandRequestReceived;
                EventHandler handler;
                do
                {
                    handler = priorHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Remove(handler, value);
                    // Delegate.Remove returns the source unchanged when value isn't in the list,
                    // so there is nothing to publish.
                    if (handler == newHandler)
                        return;
                    priorHandler = System.Threading.Interlocked.CompareExchange(ref _commandRequestReceived, newHandler, handler);
                }
                while (priorHandler != handler);
            }
        }
        #endregion

        #region Constructors and destructor

        #region Constructors

        /// <summary>Создает и управляет новым экземпляром веб-сервера удаленного управления фискальными регистраторами.</summary>
        public RemoteCommandsWebServer()
        {
            _stopRequested = false;
            _port = DEFAULT_PORT;
            try
            {
                // A null setting falls back to 8888. If anything here throws, _httpListener stays
                // null and the failure is only logged.
                _port = Core.Helpers.SettingsDataManager.Settings.WebServerPort ?? DEFAULT_PORT;
                string prefix = string.Format("http://localhost:{0}" + ENDPOINT_URI + "/", _port);
                _httpListener = new HttpListener()
                {
                    Prefixes = { prefix },
                };
                _logger.Debug(@"Создан экземпляр HTTP-listener по префиксу " + prefix + ".");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при создании экземпляра HTTP-listener.");
            }
        }

        #endregion

        #region Destructor

        /// <summary>Освобождает объект <see cref="RemoteCommandsWebServer"/>.</summary>
        public void Dispose()
        {
            _logger.Debug("Освобождение ресурсов объекта RemoteCommandsWebServer.");
            // Stopping first lets the accept loop finish before the listener is closed. Dispose
            // then returns early when construction never created a listener.
            StopWebServer();

            var httpListener = _httpListener;
            if (httpListener == null)
                return;

            httpListener.Close();
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>Запускает <see cref="RemoteCommandsWebServer"/>.</summary>
        public void StartWebServer()
        {
            _logger.Debug("Запуск веб-сервера удаленного управления.");
            // A repeat call while the loop task is still running is ignored. A completed task is
            // replaced by a new one.
            if (_webServerTask != null && _webServerTask.IsCompleted == false)
                return;
            _webServerTask = Task.Factory.StartNew(StartWebServerLoop);
        }
        /// <summary>Останавливает <see cref="RemoteCommandsWebServer"/>.</summary>
        public void StopWebServer()
        {
            _logger.Debug("Остановка web-сервера удаленного управления.");
            // The flag is set before Stop so that when GetContext fails on the stopped listener,
            // the loop sees the flag and exits instead of accepting again.
            _stopRequested = true;
            try
            {
                // Same lock object as RaiseCommandRequest, so Stop waits for any event handlers
                // currently running and blocks new ones until it returns.
                lock (_httpListener)
                {
                    _httpListener.Stop();
                }
                var webServerTask = _webServerTask;
                if (webServerTask == null)
                    return;
                // Blocks until the accept loop returns. A failure of that task surfaces here and
                // is logged as a warning.
                webServerTask.Wait();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Не удалось остановить REST Web-сервер.");
            }
        }
        private void StartWebServerLoop()
        {
            _httpListener.Start();
            while (_stopRequested == false)
            {
                try
                {
                    var context = _httpListener.GetContext();
                    // A context that arrives while stopping is not dispatched.
                    if (_stopRequested == false)
                    {
                        ProcessRequestAsync(context);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Не удалось прочитать тело запроса.");
                    // Какие то ошибки при чтении конкретного запроса не должны ронять весь Web-сервер.
                }
            }
        }
        private void ProcessRequestAsync(HttpListenerContext context)
        {
            // The task's bool result tells the continuation whether to raise the event. The using
            // disposes the response first, so the client has its reply before the handlers run.
            Task.Factory.StartNew(() =>
            {
                var success = false;
                using (var response = context.Response)
                {
                    try
                    {
                        _logger.Debug(string.Format(@"Обработка запроса '({0}) {1}'.", context.Request.HttpMethod, context.Request.Url));
                        // The method comparison is case-sensitive, so only an exact "GET" counts.
                        if (context.Request.Url.AbsolutePath == ENDPOINT_URI && context.Request.HttpMethod == "GET")
                        {
                            success = true;
                            response.StatusCode = (int)HttpStatusCode.OK;
                        }
                        else
                        {
                            response.StatusCode = (int)HttpStatusCode.NotImplemented;
                        }
                    }
                    #region Exception handling
                    catch (Exception ex)
                    {
                        _logger.Error(ex, @"Непредвиденная ошибка при обработке запроса " + context.Request.HttpMethod + ". Uri: " + context.Request.Url.AbsolutePath);
                        response.ContentType = "application/json";
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                        // The exception is serialized with Json.NET, and the length is set before
                        // the body is written.
                        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ex));
                        response.ContentLength64 = body.Length;
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    #endregion
                }
                return success;
            })
            .ContinueWith((t) => { if (t.Result) RaiseCommandRequest(); } );
        }

        /// <summary>
        /// Invokes the handler snapshot synchronously under the listener lock, so only one raise
        /// runs at a time and raises never overlap with StopWebServer.
        /// </summary>
        private void RaiseCommandRequest()
        {
            var priorHandler = _httpListener;
            lock (priorHandler)
            {
                var priorLogger = _commandRequestReceived;
                if (priorLogger == null)
                    return;
                priorLogger(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
