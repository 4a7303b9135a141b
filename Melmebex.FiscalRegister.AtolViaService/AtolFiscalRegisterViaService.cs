/*
 * Drives a fiscal register through a separate local HTTP service rather than talking to the device
 * directly. Init starts the shared CommunicationServiceManager, waits until the service's TCP port
 * accepts connections, and posts the register settings. After that, each public operation wraps
 * its arguments in a CommunicationServiceRequest and posts it to one command path. All requests
 * pass through a single lock, so commands on one instance run one at a time, and every command
 * except the settings one is refused until Init has marked the device initialized. Transport
 * failures come back as error strings on the result objects rather than as exceptions, and a 503
 * reply makes the class resend the settings and repeat the command.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using NLog;

using Melmebex.Core;
using Melmebex.Core.WebHelpers;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Devices.Interfaces;

using eDeviceType = Melmebex.Core.Enums.Devices.eDeviceType;
using Devices = Melmebex.Core.Models.Devices;

namespace Melmebex.FiscalRegister.AtolViaService
{
    public class AtolFiscalRegisterViaService : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Relative path on the local service that every command is posted to; the command kind
        /// travels inside the request body, not in the URL.
        /// </summary>
        private static readonly string commandsPath = @"kkt_command";
        /// <summary>
        /// Fallback port, used only when the application settings give no
        /// CommunicationWebServerPort.
        /// </summary>
        private const int serviceCommunicationPort = 8889;
        private const string unexpectedErrorMessage = "Непредвиденная ошибка библиотеки АТОЛ. Отключите кассу из розетки на 15 сек → Подключите кассу в розетку и включите кнопкой, если она есть → Повторите операцию";
        private const string handlerTimeoutMessage = "Превышено время ожидания ответа от обработчика библиотеки АТОЛ. Отключите кассу из розетки на 15 сек → Подключите кассу в розетку и включите кнопкой, если она есть → Повторите операцию";
        private const string libraryTimeoutMessage = "Превышено время ожидания ответа от библиотеки АТОЛ. Отключите кассу из розетки на 15 сек → Подключите кассу в розетку и включите кнопкой, если она есть → Повторите операцию";
        private const string noHandlerConnectionMessage = "Нет связи с обработчиком библиотеки АТОЛ. Перезагрузите Продуман.Драйвер → Повторите операцию.";
        private const string serviceHost = "localhost";

        /// <summary>
        /// Created in Init and shared by every request; until Init runs it is null.
        /// </summary>
        private WebApiClient webApiClient;

        public override eDeviceType Type => eDeviceType.FiscalRegisterViaService;

        public override string Name => "AtolViaService";
        public override eConnectionType ConnectionType => eConnectionType.Internet;

        /// <summary>
        /// Starts as an empty settings object and is replaced only when Init receives non-empty
        /// JSON. The same instance is resent whenever the service answers 503.
        /// </summary>
        public FiscalRegisterSettings Settings { get; private set; } = new FiscalRegisterSettings();

        /// <summary>
        /// Guards every call into SyncInternalRequest. C# locks are reentrant, which lets the
        /// nested settings request made on a 503 reply run on the same thread.
        /// </summary>
        private object locker = new object();

        public AtolFiscalRegisterViaService()
        {
            log.Debug("FiscalRegisterFarmarket()");
        }

        /// <summary>
        /// Order matters here. The HTTP client is built first, then the JSON settings are checked,
        /// then the service manager is started and subscribed to, then the TCP port is polled, and
        /// only then are the settings posted. If the settings are missing, the method returns
        /// Result false before the service manager is touched. Any exception is caught and turned
        /// into a failed PollDeviceInfo carrying the exception message.
        /// </summary>
        public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            log.Debug($"Init(startPeriodicPing: {startPeriodicPing}{(string.IsNullOrEmpty(jsonSettings) ? string.Empty : $", jsonSettings: {jsonSettings}")})");

            PollDeviceInfo result;
            try
            {
                ModelName = Name;
                
                int servicePort = SettingsDataManager.Settings.CommunicationWebServerPort ?? serviceCommunicationPort;
                string serviceUrl = $"http://{serviceHost}:{servicePort}";

                // Built before the settings check, so the client exists even when Init returns
                // early on missing settings.
                webApiClient = new WebApiClient(serviceUrl, string.Empty, true, false, 69);

                if (string.IsNullOrEmpty(jsonSettings))
                {
                    State = eDeviceStatus.Error;
                    log.Warn("Не переданы настройки кассы");
                    result = new PollDeviceInfo { Result = false };
                    return result;
                }
                Settings = JsonConvert.DeserializeObject<FiscalRegisterSettings>(jsonSettings);
                
                // The device name is assigned before Init and Start are called on the manager.
                Singleton<CommunicationServiceManager>.Instance.ServiceDevice = Name;
                Singleton<CommunicationServiceManager>.Instance.Init();
                Singleton<CommunicationServiceManager>.Instance.Start(false, 5, true);
                // The handler is attached after Start, so state changes are copied into this
                // device from then on.
                Singleton<CommunicationServiceManager>.Instance.ServiceStateChanged += OnServiceStateChanged;
                State = eDeviceStatus.Connecting;

                // Waits up to the default 30 seconds for the port to accept a TCP connection
                // before any command is posted.
                if (!TryConnectToService(serviceHost, servicePort))
                {
                    Error = "Не удалось связаться с драйвером Атол";
                    State = eDeviceStatus.Error;
                    result = new PollDeviceInfo { Result = false, Error = "Не удалось связаться с драйвером Атол" };
                    return result;
                }

                // SetFiscalRegisterSettings is exempt from the initialization gate in
                // SyncInternalRequest, which is why it can be sent here. With a retry count of 3,
                // socket or connect failures get up to four attempts with a 10 second pause
                // between them.
                InternalRequest(new CommunicationServiceRequest(eCommandType.SetFiscalRegisterSettings, Settings), out CommunicationServiceResponse<PollDeviceInfo> response, 3);
               
                // When the service returns no body, a failed result is built from the transport
                // error, so result is never null here.
                result = response.Data ?? new PollDeviceInfo { Result = false, Error = response.Error };
                log.Log(result.Result ? LogLevel.Info : LogLevel.Warn, result.Result ? "Касса подключена" : "Касса не подключена");
                // Set once the settings request has finished, whatever its outcome. From here on,
                // other commands get past the initialization gate.
                IsInitialized = true;
            }
            catch(Exception ex)
            {
                log.Warn(ex, $"Не удалось выполнить проверку и установку обновлений Драйвер Продуман или подключиться к драйверу Атол");
                result = new PollDeviceInfo { Result = false, Error = ex.Message };
                Error = "Не удалось связаться с драйвером Атол";
                State = eDeviceStatus.Error;
            }
            return result;
        }

        /// <summary>
        /// Never returns null. A transport error is written over the device's own error, and a
        /// missing body becomes a failed PollDeviceInfo carrying the transport error.
        /// </summary>
        public override PollDeviceInfo Ping(bool forced = false)
        {
            log.Debug($"{(forced ? "[forced] " : "")}Ping() =>");
            InternalRequest(new CommunicationServiceRequest(eCommandType.IsDeviceAvaliable, forced), out CommunicationServiceResponse<PollDeviceInfo> response);

            if (response.Data != null && !string.IsNullOrEmpty(response.Error))
                response.Data.Error = response.Error;

            if (response.Data == null)
                response.Data = new PollDeviceInfo { Error = response.Error, Result = false };

            log.Debug($"Ping() <= {response.Data?.ToJson(false, false, false, true)}");
            return response.Data;
        }

        /// <summary>
        /// The amount and cashier data go into a CashInOutComeCommandResponse body, the same body
        /// type CashOutcome uses.
        /// </summary>
        public BaseFiscalRegisterResult CashIncome(decimal sum, string cashierName, string cashierInn)
        {
            log.Debug($"CashIncome(sum: {sum}, cashierName: {cashierName}, cashierInn: {cashierInn}) =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.CashIncome, new CashInOutComeCommandResponse() { Amount = sum, CashierInn = cashierInn, CashierName = cashierName }), out CommunicationServiceResponse<BaseFiscalRegisterResult> response);
            // After Mapp, response.Data is non-null and carries any transport error, so callers
            // always get a result object to inspect.
            this.Mapp(response);
            log.Debug($"CashIncome() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public BaseFiscalRegisterResult CashOutcome(decimal sum, string cashierName, string cashierInn)
        {
            log.Debug($"CashOutcome(sum: {sum}, cashierName: {cashierName}, cashierInn: {cashierInn}) =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.CashOutcome, new CashInOutComeCommandResponse() { Amount = sum, CashierInn = cashierInn, CashierName = cashierName }), out CommunicationServiceResponse<BaseFiscalRegisterResult> response);
            this.Mapp(response);
            log.Debug($"CashOutcome() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public BaseFiscalRegisterResult XReport()
        {
            log.Debug("XReport() =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.XReport), out CommunicationServiceResponse<BaseFiscalRegisterResult> response);
            this.Mapp(response);
            log.Debug($"XReport() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        /// <summary>
        /// The time-difference check settings are wrapped in a UserSettings object inside the
        /// request. A null checkTimeDifferenceInfo is sent as a null CheckTimeDifference and is
        /// left out of the log line.
        /// </summary>
        public FiscalRegisterDocumentResult OpenShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            log.Debug($"OpenShift(cashierName: {cashierName}, cashierInn: {cashierInn}, print: {print}{(checkTimeDifferenceInfo != null ? $", checkTimeDifferenceInfo: {checkTimeDifferenceInfo.ToJson(false, false, false, true)}" : string.Empty)}) =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.OpenShift, new OpenCloseShiftCommandResponse() { CashierInn = cashierInn, CashierName = cashierName, Print = print, Settings = new UserSettings { CheckTimeDifference = checkTimeDifferenceInfo } }), out CommunicationServiceResponse<FiscalRegisterDocumentResult> response);
            this.Mapp(response);
            log.Debug($"OpenShift() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public CloseShiftResult CloseShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            log.Debug($"CloseShift(cashierName: {cashierName}, cashierInn: {cashierInn}, print: {print}{(checkTimeDifferenceInfo != null ? $", checkTimeDifferenceInfo: {checkTimeDifferenceInfo.ToJson(false, false, false, true)}" : string.Empty)}) =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.CloseShift, new OpenCloseShiftCommandResponse() { CashierInn = cashierInn, CashierName = cashierName, Print = print, Settings = new UserSettings { CheckTimeDifference = checkTimeDifferenceInfo } }), out CommunicationServiceResponse<CloseShiftResult> response);
            this.Mapp(response);
            log.Debug($"CloseShift() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        /// <summary>
        /// The flag is sent as the whole request payload.
        /// </summary>
        public FullStatus GetFullInformation(bool canSkipRegisterParameters = false)
        {
            log.Debug("GetFullInformation() =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.GetFullStatusInformation, canSkipRegisterParameters), out CommunicationServiceResponse<FullStatus> response);
            this.Mapp(response);
            log.Debug($"GetFullInformation() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public BaseFiscalRegisterResult OpenCashDrawer()
        {
            log.Debug("CanOpenCashDrawer() =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.OpenCashDrawer), out CommunicationServiceResponse<BaseFiscalRegisterResult> response);
            this.Mapp(response);
            log.Debug($"CanOpenCashDrawer() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public BaseFiscalRegisterResult PrintDocumentByNumber(uint number)
        {
            log.Debug($"PrintDocumentByNumber(number: {number}) =>");

            // The fiscal document number is sent as FdNumber.
            InternalRequest(new CommunicationServiceRequest(eCommandType.PrintDocumentByNumber, new PrintDocumentByNumberCommandResponse { FdNumber = number }), out CommunicationServiceResponse<BaseFiscalRegisterResult> response);
            this.Mapp(response);
            log.Debug($"PrintDocumentByNumber() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public BaseFiscalRegisterResult PrintNonFiscal(List<PrintInfo> printInfo)
        {
            log.Debug($"PrintNonFiscal() =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.PrintNonFiscal, printInfo), out CommunicationServiceResponse<BaseFiscalRegisterResult> response);
            this.Mapp(response);
            log.Debug($"PrintNonFiscal() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        /// <summary>
        /// Unlike the other commands, this one returns a list, so Mapp cannot be used and error
        /// mapping is done by hand.
        /// </summary>
        public List<SaleResult> RegisterCheck(RegisterCheckInfo info)
        {
            log.Debug($"RegisterCheck(info: ) =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.RegisterCheck, info), out CommunicationServiceResponse<List<SaleResult>> response);

            // A transport error is stamped onto every returned sale result and replaces any
            // per-item error the service supplied.
            if (response.Data != null && response.Data.Count > 0 && !string.IsNullOrEmpty(response.Error))
            {
                for (int i = response.Data.Count - 1; i >= 0; i--)
                {
                    var item = response.Data[i];
                    item.Error = response.Error;
                }
            }

            if (response.Data == null)
            {
                // Without a body, the caller gets one failed result tied back to the request
                // through info.Id.
                response.Data = new List<SaleResult> { new SaleResult { CommandId = info.Id, Error = response.Error } };
            }

            log.Debug($"RegisterCheck(info: ) <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        /// <summary>
        /// Always throws NotSupportedException and sends nothing to the service.
        /// </summary>
        public MarkValidationResult ValidateMarkingCodes(List<string> markingCodes)
        {
            throw new NotSupportedException();
        }

        public BaseFiscalRegisterResult SetDateTime(DateTime dateTime)
        {
            log.Debug($"SetDateTime(dateTime: {dateTime}) =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.SetDateTime, new SetDateTimeCommandResponse { DateTime = dateTime }), out CommunicationServiceResponse<BaseFiscalRegisterResult> response);
            this.Mapp(response);
            log.Debug($"SetDateTime() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        /// <summary>
        /// Performs no checks and sends nothing; it returns a new default result.
        /// </summary>
        public BaseDeviceResult PreRegistrationChecks(FiscalizationForm registrationInfo)
        {
            return new BaseDeviceResult();
        }

        /// <summary>
        /// The registration form is serialized into the debug log before the request is sent.
        /// </summary>
        public FiscalRegisterDocumentResult Registration(FiscalizationForm registrationInfo)
        {
            log.Debug($"Registration(registrationInfo: {registrationInfo.ToJson(false, false, false, true)}) =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.Registration, registrationInfo), out CommunicationServiceResponse<FiscalRegisterDocumentResult> response);
            this.Mapp(response);

            log.Debug($"Registration(registrationInfo:) <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public DeviceResult<eFiscalStatus?> GetFnState()
        {
            log.Debug("GetFnState() =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.GetFnState), out CommunicationServiceResponse<DeviceResult<eFiscalStatus?>> response);
            this.Mapp(response);
            log.Debug($"GetFnState() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public BaseDeviceResult ResetSettings()
        {
            log.Debug($"ResetSettings() =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.ResetSettings), out CommunicationServiceResponse<BaseDeviceResult> response);
            this.Mapp(response);
            log.Debug($"ResetSettings() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        public OfdExchangeStatusResult ReportOfdExchangeStatus()
        {
            log.Debug($"ReportOfdExchangeStatus() =>");

            InternalRequest(new CommunicationServiceRequest(eCommandType.ReportOfdExchangeStatus), out CommunicationServiceResponse<OfdExchangeStatusResult> response);
            this.Mapp(response);
            log.Debug($"ReportOfdExchangeStatus() <= {response.Data?.ToJson(false, false, false, true)}");

            return response.Data;
        }

        /// <summary>
        /// Every command goes through here. The lock holds for the whole request, retries and 10
        /// second pauses included, so other commands on this instance wait that long.
        /// </summary>
        private bool InternalRequest<OkDataType, RequestObject>(RequestObject request, out CommunicationServiceResponse<OkDataType> response, int retryTimeOutCount = 0) where RequestObject : CommunicationServiceRequest
        {
            lock (locker)
                return SyncInternalRequest(request, out response, retryTimeOutCount);
        }

        /// <summary>
        /// Returns true only for HTTP 200. On any other outcome, response.Error holds either an
        /// "HTTP &lt;status name&gt;" text or a fixed message. retryTimeOutCount only matters for
        /// connection failures: with 0 there is a single attempt, and with N there are up to N+1.
        /// </summary>
        private bool SyncInternalRequest<OkDataType, RequestObject>(RequestObject request, out CommunicationServiceResponse<OkDataType> response, int retryTimeOutCount = 0) where RequestObject : CommunicationServiceRequest
        {
            // Always assigned first, so callers receive a non-null response even on the early
            // returns below.
            response = new CommunicationServiceResponse<OkDataType>();
            while (true)
            {
                try
                {
                    log.Debug($"Request: {request.ToJson(true, false, false, true)}");
                    // Every command except the settings command is refused before Init has
                    // completed, and no HTTP call is made.
                    if (request.Type != eCommandType.SetFiscalRegisterSettings && !IsInitialized)
                    {
                        response.Data = default;
                        response.Error = "Касса не инициализирована: Перезапустите Продуман.Драйвер и выполните повтор операции";
                        return false;
                    }
                    var resultObj = webApiClient.SendPost<RequestObject, OkDataType>(commandsPath, request, out HttpStatusCode code, true, null, true);
                    log.Debug($"Response {request.Type} ({code}):{(resultObj == null ? " null" : $" {resultObj.ToJson(true, false, false, true)}")}");
                    // A 204 reply leaves Data at its default (null for reference types); any other
                    // reply body is converted to the expected result type.
                    if (code == HttpStatusCode.NoContent)
                        response.Data = default;
                    else
                        response.Data = resultObj.ConvertJObject<OkDataType>();
                    // Any non-200 code becomes an error such as "HTTP InternalServerError", even
                    // when a body was also parsed into Data.
                    if (code != HttpStatusCode.OK)
                        response.Error = string.Format("HTTP {0}", code);
                    // A 503 reply to a normal command makes the method resend the stored settings
                    // and, if that succeeds, repeat the original command with the same retry
                    // count. If the settings request itself fails, the 503 result is returned as
                    // is.
                    if (code == HttpStatusCode.ServiceUnavailable && request.Type != eCommandType.SetFiscalRegisterSettings)
                    {
                        log.Debug("Сервис обновлен. Выполнение повторного Init");
                        if (this.InternalRequest<PollDeviceInfo, CommunicationServiceRequest>(new CommunicationServiceRequest(eCommandType.SetFiscalRegisterSettings, Settings), out var initResult, 0))
                            return this.SyncInternalRequest(request, out response, retryTimeOutCount);
                    }
                    return code == HttpStatusCode.OK;
                }
                catch (AggregateException ex)
                {
                    log.Warn(ex, $"Не удалось обработать запрос {request.ToJson(true, false, false, true)}");
                    bool retry = false;
                    // Inner exceptions are checked in order, and one reply can carry several of
                    // them. A socket error or a ConnectFailure only marks the request for retry,
                    // while a cancellation returns at once.
                    foreach (Exception innerException in ex.GetInnerExceptions())
                    {
                        log.Warn(innerException, $"При обработке команды {request.Type} отловлено исключение");
                        if (innerException is SocketException socketException)
                        {
                            log.Warn($"SocketEception ErrorCode: {socketException.SocketErrorCode}");
                            retry = retryTimeOutCount > 0;
                        }
                        // A cancelled task is treated as a handler timeout. Unless the device is
                        // disposed, the shared service manager is restarted, and the command is
                        // never retried.
                        if (innerException is TaskCanceledException)
                        {
                            response.Error = "Превышено время ожидания ответа от обработчика библиотеки АТОЛ. Отключите кассу из розетки на 15(!) секунд → Подключите кассу в розетку и включите кнопкой, если она есть → Повторите операцию";
                            if (IsDisposed)
                                return false;
                            Singleton<CommunicationServiceManager>.Instance.Restart();
                            return false;
                        }
                        if (innerException is WebException webException)
                        {
                            log.Warn($"WebException status: {webException.Status}");
                            if (webException.Status == WebExceptionStatus.ConnectFailure)
                                retry = retryTimeOutCount > 0;
                        }
                    }
                    // With no retryable failure, an error already set is kept; otherwise the
                    // generic failure message is used.
                    if (!retry)
                    {
                        response.Error = string.IsNullOrEmpty(response.Error) ? "Непредвиденная ошибка библиотеки АТОЛ. Отключите кассу из розетки на 15(!) секунд → Подключите кассу в розетку и включите кнопкой, если она есть → Повторите операцию" : response.Error;
                        return false;
                    }
                    log.Warn("Превышено время ожидания ответа от обработчиков библиотеки АТОЛ");
                    // The pause happens while the lock is held, before the loop tries again.
                    Thread.Sleep(10000);
                }
                catch (Exception ex)
                {
                    log.Warn(ex, $"Не удалось обработать запрос {request.ToJson(true, false, false, true)}");
                    response.Error = "Непредвиденная ошибка библиотеки АТОЛ. Отключите кассу из розетки на 15(!) секунд → Подключите кассу в розетку и включите кнопкой, если она есть → Повторите операцию";
                    return false;
                }
                finally
                {
                    // Runs on every pass, the returning ones included. With a starting count of 3,
                    // the retry checks see 3, 2 and 1, and the fourth failure returns without
                    // retrying.
                    retryTimeOutCount -= 1;
                }
                if (retryTimeOutCount < 0)
                {
                    response.Error = "Касса не инициализирована: Перезапустите Продуман.Драйвер и выполните повтор операции";
                    return false;
                }
            }
        }

        /// <summary>
        /// Opens and closes a TCP connection to the service port, trying again every 100 ms until
        /// one succeeds or the timeout in seconds runs out.
        /// </summary>
        private bool TryConnectToService(string host, int port, int timeout = 30)
        {
            log.Debug($"TryConnectToService(host: {host}, port: {port}, timeout: {timeout})");

            Stopwatch stopwatch = new Stopwatch();
            bool isConnected = false;
            // Seconds are converted to milliseconds for the stopwatch; the default of 30 becomes
            // 30000 ms.
            timeout *= 1000;
            stopwatch.Start();
            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                try
                {
                    // The client is disposed at once; the connection is only a check that the port
                    // accepts connections.
                    using (new TcpClient(host, port))
                    {
                        isConnected = true;
                        break;
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                }
            }

            log.Info($"{host}:{port} {(isConnected ? "available" : "not available")} in {stopwatch.ElapsedMilliseconds} ms");
            stopwatch.Stop();
            return isConnected;
        }

        /// <summary>
        /// Normalizes a response so the caller can return response.Data. A missing body becomes a
        /// new T, and a transport error always overrides whatever error the body held. The "no
        /// response" text is set on a new T only when no transport error exists.
        /// </summary>
        private void Mapp<T>(CommunicationServiceResponse<T> response) where T : BaseDeviceResult, new()
        {
            if (response == null)
            {
                response = new CommunicationServiceResponse<T>();
                response.Error = "Нет ответа от драйвера";
            }

            if (response.Data == null)
            {
                response.Data = new T();
                if (string.IsNullOrEmpty(response.Error))
                    response.Data.Error = "Нет ответа от драйвера";
            }

            // For example, a 500 reply with a body ends with Data.Error set to "HTTP
            // InternalServerError".
            if (!string.IsNullOrEmpty(response.Error))
                response.Data.Error = response.Error;
        }

        /// <summary>
        /// Runs whenever the shared service manager raises a state change, and copies the service's
        /// status, error, name and software version into this device.
        /// </summary>
        private void OnServiceStateChanged(object sender, ServiceState serviceState)
        {
            log.Debug($"OnServiceStateChange(serviceState.status: {serviceState.Status})");

            Error = serviceState.Error;

            // State is assigned only when it differs from the service status.
            if (serviceState.Status != State)
                State = serviceState.Status;

            ModelName = serviceState.Name;

            SoftwareVersion = serviceState.SoftwareVersion;
        }

        /// <summary>
        /// Does nothing; availability is checked through Ping and the service state events.
        /// </summary>
        protected override void DoCheck()
        {
        }

        /// <summary>
        /// Returns at once if IsDisposed is already set. Otherwise it unsubscribes from service
        /// state changes before stopping the manager, then sends Disconnect, which gets no retries
        /// and whose outcome is ignored, and finally disposes the HTTP client and the base device.
        /// </summary>
        public override void Dispose()
        {
            if (IsDisposed)
                return;

            log.Debug("Dispose()");
            Singleton<CommunicationServiceManager>.Instance.ServiceStateChanged -= OnServiceStateChanged;
            this.InternalRequest<string, CommunicationServiceRequest>(new CommunicationServiceRequest(eCommandType.Disconnect), out var _, 0);
            Singleton<CommunicationServiceManager>.Instance.Stop();

            webApiClient?.Dispose();
            base.Dispose();
        }
    }
}
