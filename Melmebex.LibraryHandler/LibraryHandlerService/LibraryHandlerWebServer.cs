/*
 * Serves device commands as JSON over HTTP on localhost and, when a fiscal register is attached,
 * writes each of its state changes to a JSON file. The parameterless constructor picks the port
 * and builds the listener; the device-name constructor runs it first and then creates and
 * initialises the register. StartWebServer keeps the calling thread in the accept loop and hands
 * each request to a background task. That task deserializes the body, passes it to the
 * CommunicationServiceRequest overload of ProcessRequest and writes back the JSON result.
 * StopWebServer clears the shared _isStarted flag and stops the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Melmebex.Core.Models;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using System.Net;
using Melmebex.FiscalRegister.Atol;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.LibraryHandler;

namespace Melmebex.LibraryHandlerService
{
    public partial class LibraryHandlerWebServer : IDisposable
    {
        private const string URI_KKT_COMMAND = "/kkt_command";
        private const string SERVICE_STATE_FILE = "CommunicationServiceState.json";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved once at construction, and every state change overwrites this same file.
        /// </summary>
        private string _serviceStateFile = Extensions.GetFullPath(SERVICE_STATE_FILE);
        private IFiscalRegister _fiscalRegister;
        /// <summary>
        /// Guards creating, subscribing and initialising _fiscalRegister in the device-name
        /// constructor.
        /// </summary>
        private object _lockObj = new object();

        private const int DEFAULT_PORT = 8889;
        private readonly HttpListener _httpListener;
        /// <summary>
        /// Starts true so the first Listen call enters its loop. It is volatile because
        /// StopWebServer clears it on another thread while Listen reads it.
        /// </summary>
        private volatile bool _isStarted = true;
        private int _port;

        public LibraryHandlerWebServer()
        {
            _port = DEFAULT_PORT;

            try
            {
                _logger.Debug($"Конструктор {nameof(LibraryHandlerWebServer)} (без параметров)");

                // порт, на который шлёт клиент программы: из настроек программы (папка над DLLs/), иначе из своих
                string programSettingsFile = Path.Combine("..", Consts.SETTINGS_FILE_NAME).GetFullPath();
                _port = (File.Exists(programSettingsFile) ? File.ReadAllText(programSettingsFile).JsonToObject<Settings>()?.CommunicationWebServerPort : null)
                    ?? SettingsDataManager.Settings.CommunicationWebServerPort ?? DEFAULT_PORT;
                string _prefix = $"http://localhost:{_port}/";

                _httpListener = new HttpListener
                {
                    Prefixes = {_prefix}
                };

                _logger.Debug($"Веб-сервер будет принимать запросы по адресу '{_prefix}'");
            }
            catch (Exception staticException)
            {
                _logger.Error(staticException, "Конструктор класса LibraryHandlerWebServer вызвал исключение");
            }
        }

        public LibraryHandlerWebServer(string deviceName)
            : this()
        {
            _logger.Debug($"Конструктор {nameof(LibraryHandlerWebServer)} (имя ккм '{deviceName}')  ");
            lock (_lockObj)
            {
                // Only the Atol bus name creates a register. Any other name leaves _fiscalRegister
                // null, so no state file is ever written.
                if (deviceName == AtolFiscalRegister.DEVICE_BUS_NAME)
                    _fiscalRegister = new AtolFiscalRegister();

                if (_fiscalRegister != null)
                {
                    // Subscribing before Init means any StateChanged raised during initialisation
                    // is already written to the state file.
                    _fiscalRegister.StateChanged += _fiscalRegister_StateChanged;
                    _fiscalRegister.Init(true, SettingsDataManager.Settings.FiscalRegisterSettings.ToJson(false, false, false, true));
                }
            }
        }

        /// <summary>
        /// Does not return until StopWebServer ends the accept loop, so the caller's thread is held
        /// for the server's lifetime.
        /// </summary>
        public void StartWebServer()
        {
            _logger.Debug($"{nameof(LibraryHandlerWebServer)}.StartWebServer()");
            Listen();
        }

        public void StopWebServer()
        {
            _logger.Debug($"{nameof(LibraryHandlerWebServer)}.{nameof(StopWebServer)}");
            // The flag is cleared before Stop, so when the pending GetContext throws, the loop
            // sees false and exits instead of waiting again.
            _isStarted = false;

            try
            {
                lock (_httpListener)
                    _httpListener.Stop();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"{nameof(LibraryHandlerWebServer)}.{nameof(StopWebServer)} вызвало исключение");
            }
        }

        private void Listen()
        {
            _httpListener.Start();
            while (_isStarted)
            {
                try
                {
                    // Blocks until a request arrives. After Stop it throws, and the catch below
                    // logs it before the while re-checks the flag.
                    var context = _httpListener.GetContext();
                    // Drops a context accepted while shutdown was under way.
                    if (_isStarted)
                        ProcessRequest(context);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, $"{nameof(Listen)} вызвало исключение");
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            // Handling runs on a task so the loop goes straight back to GetContext, and several
            // requests may be answered at once.
            Task.Factory.StartNew(() =>
            {
                // The response is disposed in finally on every path, which closes it and completes
                // the reply.
                var response = context.Response;

                try
                {

                    _logger.Debug($"\tПолучен запрос. Метод: {context.Request.HttpMethod}. Адрес: {context.Request.Url}");

                    // Only a POST to /kkt_command is handled; any other method or path gets 404
                    // with no body.
                    if (context.Request.Url.AbsolutePath == URI_KKT_COMMAND && context.Request.HttpMethod == "POST")
                    {
                        using (var input = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                        {
                            var requestBody = input.ReadToEnd();

                            // Whatever the helper returns, null included, is passed on unchanged
                            // to the overload.
                            var request = requestBody?.JsonToObject<CommunicationServiceRequest>(false, false, false);

                            var responseObj = ProcessRequest(request);

                            // A null result gives 500 with an empty body; otherwise 200 with the
                            // JSON result.
                            response.StatusCode = responseObj != null ? (int) HttpStatusCode.OK : (int) HttpStatusCode.InternalServerError;

                            if (responseObj != null)
                            {
                                response.ContentType = "application/json";

                                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(responseObj));

                                // The length must be set before the first write, because
                                // HttpListener sends the headers with it.
                                response.ContentLength64 = buffer.Length;

                                response.OutputStream.Write(buffer, 0, buffer.Length);
                            }

                            _logger.Info($"Отправка ответа: {(responseObj == null ? "ответ отсутствует" : responseObj.ToJson(true, false, false, true))}");
                        }
                    }
                    else
                    {
                        response.StatusCode = (int) HttpStatusCode.NotFound;
                    }

                }
                catch (WebServerException e)
                {
                    _logger.Error(e, $"Произошла ошибка. Метод: {context.Request.HttpMethod}. Ресурс: {context.Request.Url?.AbsolutePath}. {nameof(e.StatusCode)}: {e.StatusCode}");

                    // The exception decides the status, and its own serialized form becomes the
                    // body.
                    response.StatusCode = (int)(e.StatusCode);

                    response.ContentType = "application/json";

                    var buffer = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e));

                    response.ContentLength64 = buffer.Length;

                    response.OutputStream.Write(buffer, 0, buffer.Length);
                }
                catch (Exception e)
                {
                    // Any other failure is answered with 500 and the serialized exception as the
                    // body.
                    _logger.Error(e, $"Произошла непредвиденная ошибка. Метод: {context.Request.HttpMethod} Ресурс: {context.Request.Url?.AbsolutePath}");

                    response.StatusCode = (int)(HttpStatusCode.InternalServerError);

                    response.ContentType = "application/json";

                    var buffer = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e));

                    response.ContentLength64 = buffer.Length;

                    response.OutputStream.Write(buffer, 0, buffer.Length);
                }
                finally
                {
                    (response as IDisposable)?.Dispose();
                }
            });

            
        }

        private void _fiscalRegister_StateChanged(object sender, StateChangedArgs e)
        {
            // The register's live State is preferred, and the event's NewState is used only when
            // that is null.
            var serviceState = new ServiceState
            {
                Name = _fiscalRegister?.ModelName,
                SoftwareVersion = _fiscalRegister?.SoftwareVersion,
                Status = _fiscalRegister?.State ?? e.NewState,
                Error = e.Error
            };

            try
            {
                string json = serviceState.ToJson(false, false, false, true);
                // A write failure is only logged, so the register's event raiser never sees an
                // exception.
                Helpers.WriteAllTextWithUnlockWait(_serviceStateFile, json);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Возникло исключение при записи состояния устройства в файл");
            }
        }

        public void Dispose()
        {
            _logger.Debug($"{nameof(LibraryHandlerWebServer)}.{nameof(Dispose)}");

            if (_fiscalRegister != null)
            {
                // Unsubscribing first keeps the register's disposal from triggering one last
                // state-file write.
                _fiscalRegister.StateChanged -= _fiscalRegister_StateChanged;
                (_fiscalRegister as IDisposable)?.Dispose();
            }

            // Stopping before Close makes Listen leave its loop rather than retry on a closed
            // listener.
            StopWebServer();

            _httpListener?.Close();
        }
    }
}
