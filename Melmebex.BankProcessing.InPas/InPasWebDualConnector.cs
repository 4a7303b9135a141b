/*
 * Drives a bank card PIN pad through the DualConnector DCLink library, turning sale, cancel,
 * refund, report and ping requests into SAPacket exchanges. Public operations check their input,
 * build a packet and hand it to a background task. Every exchange then goes through
 * InvokeCommandWithResult, which serializes calls with a lock, opens and frees a DCLink for each
 * request and passes the response to ParseCheckResult. ParseCheckResult turns the response into a
 * BankTransactionInfo and saves a changed terminal id. It then either sends a follow-up completion
 * or reversal packet or raises OperationChanged or ReconciliationFinish, and callers learn
 * outcomes only through these events.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using DualConnector;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.BankProcessing.InPas;

namespace Melmebex.BankProcessing.InPas
{
    public class InPasWebDualConnector : GenericDevice<IBankProcessing>, IBankProcessing
    {
        private readonly static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Exchange timeouts passed to DCLink.Exchange: ordinary operations use Timeout, while
        /// CloseBatch and merchant reports with CommandMode2 Scheduled or Needed get the longer
        /// TimeoutVoid.
        /// </summary>
        private readonly static int Timeout = 20000;
        private readonly static int TimeoutVoid = 35000;
        /// <summary>
        /// Currency code placed in every money packet (sale, cancel, refund and their follow-ups).
        /// </summary>
        private readonly static string CurrencyCode = "643";

        /// <summary>
        /// Cached terminal id; starts from settings, is refilled from the TerminalID of each parsed
        /// response, and an empty value makes non-Info requests ping first to learn it.
        /// </summary>
        private string TerminalId = string.Empty;
        /// <summary>
        /// Получение текущего статуса
        /// Если true, то на момент проверки выполняется какая либо операция по работе с терминалом
        /// </summary>
        private bool IsProcess = false;

        private BankProcessingSettings _settings = new BankProcessingSettings();

        /// <summary>
        /// Событие, сообщающее о статусе выполнения операции (при этом ВСЕГДА будет повторно сообщен конечный статус операции)
        /// bpe - информация о процессе выполнения операции;
        /// bpo - при завершении успешной операции содержит информацию о результате операции
        /// </summary>
        public event EventHandler<BankProcessingEventArgs> OperationChanged;

        /// <summary>
        /// Событие, сигнализирующее о выполнении подготовки к сверке итогов
        /// </summary>
        public event EventHandler<BankProcessingEventArgs> ReconciliationFinish;

        /// <summary>
        /// Held for the whole DCLink exchange, including response parsing and event raising, so
        /// only one packet is in flight at a time.
        /// </summary>
        private object _operationLock = new object();

        /// <summary>
        /// Reads the same flag that InvokeCommandWithResult sets inside the lock and clears in its
        /// finally block.
        /// </summary>
        public bool InProgress { get { return IsProcess; } private set { IsProcess = value; } }

        public override eDeviceType Type
        {
            get { return eDeviceType.BankProcessing; }
        }
        public override string Name
        {
            get { return "ИнПас ПИН-пад (web-DLL)"; }
        }
        public override eConnectionType ConnectionType
        {
            get { return eConnectionType.StandAlone; }
        }

        public BankProcessingSettings Settings { get { return _settings; } private set { _settings = value; } }

        public InPasWebDualConnector()
        {
            Logger.Debug("{construct}");
        }

        /// <summary>
        /// Loads settings from JSON when given, otherwise keeps the current Settings. With no
        /// stored terminal id it forces a ping to obtain one; with an id it reports success and Ok
        /// state without contacting the device. IsInitialized is set only when no exception occurs.
        /// </summary>
        public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            Logger.Debug($"{{init}} [startPeriodicPing = {startPeriodicPing}; settings = {(string.IsNullOrEmpty(jsonSettings) ? string.Empty : "\n" + jsonSettings)}]");
            try
            {
                // Deserialization failure throws here and lands in the catch below, leaving the
                // device in Error state.
                if (!string.IsNullOrEmpty(jsonSettings)) Settings = jsonSettings.JsonToObject<BankProcessingSettings>(false, false, false);

                TerminalId = Settings.TerminalId;
                PollDeviceInfo pingResult;
                if (string.IsNullOrEmpty(TerminalId)) pingResult = Ping(true);
                else
                {
                    pingResult = new PollDeviceInfo { Result = true };
                    State = eDeviceStatus.Ok;
                }
                IsInitialized = true;
                return pingResult;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "{init}");
                State = eDeviceStatus.Error;
                return new PollDeviceInfo() { Result = false };
            }
        }

        /// <summary>
        /// While the terminal id is still unknown each check pings the device; once a ping or any
        /// response has supplied an id, StopCheckTask is called instead.
        /// </summary>
        protected override void DoCheck()
        {
            Logger.Trace("{DoCheck}");
            if (string.IsNullOrEmpty(TerminalId))
            {
                Ping();
                return;
            }
            else StopCheckTask();
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. Returns a failed result not only on device
        /// errors but also when another exchange is running, because InvokeCommandWithResult drops
        /// Info requests while IsProcess is true.
        /// </summary>
        public override PollDeviceInfo Ping(bool forced = false)
        {
            Logger.Trace("{method: Ping}");
            // A forced ping resets State to Unknown before the exchange, so the state reflects
            // only this attempt.
            if (forced) State = eDeviceStatus.Unknown;
            var dcPacket = new SAPacket();
            dcPacket.OperationCode = (int)eOperationCode.Info;
            var isOk = InvokeCommand(dcPacket);
            Logger.Debug($"Ping result: {(isOk ? "Ok" : "Error")}");
            State = isOk ? eDeviceStatus.Ok : eDeviceStatus.Error;
            return new PollDeviceInfo { Result = isOk, Error = string.Empty };
        }

        /// <summary>
        /// Returns at once. A non-positive amount is rejected by raising OperationError on the
        /// caller's thread; otherwise the exchange runs on a task and its outcome arrives through
        /// OperationChanged, including the automatic completion step sent by ParseCheckResult.
        /// </summary>
        public void Sale(CardPayInfo cardPayInfo)
        {
            Logger.Debug($"Request: Sale [{cardPayInfo}]");
            if (cardPayInfo.Amount <= 0)
            {
                Logger.Warn("Неверный параметр 'Amount'");
                OnOperationChanged(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "Неверный параметр 'Amount'" }, cardPayInfo.CommandId);
                return;
            }
            var dcPacket = new SAPacket
            {
                OperationCode = (int)eOperationCode.Sale,
                CurrencyCode = CurrencyCode,
                Amount = cardPayInfo.Amount.ToString(),
                ProcessingFlag = (int)eProcessingFlag.CardAuthorization,
                TerminalID = TerminalId,
            };
            // Only plain sales get a generated reference number: terminal id plus the local time,
            // e.g. terminal "1234" at 14:05:09 gives "1234140509".
            if (cardPayInfo.Type == ePosPayType.Sale) dcPacket.ReferenceNumber = TerminalId + DateTime.Now.ToString("HHmmss");
            Task.Factory.StartNew(() =>
            {
                var isOk = InvokeCommand(dcPacket, cardPayInfo.CommandId);
                Logger.Debug($"Sale result: {(isOk ? "Ok" : "Error")}");
            });
        }

        /// <summary>
        /// Reversal of an earlier payment identified by its authorization code and RRN. Runs on a
        /// task; the outcome is reported as FullOperationFinished or OperationError.
        /// </summary>
        public void Cancel(CancelCardPayInfo cancelCardPayInfo)
        {
            Logger.Debug($"Request: Cancel [{cancelCardPayInfo}]");
            if (cancelCardPayInfo.Amount <= 0)
            {
                Logger.Warn("Неверный параметр 'Amount'");
                OnOperationChanged(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "Неверный параметр 'Amount'" }, cancelCardPayInfo.CommandId);
                return;
            }
            var dcPacket = new SAPacket
            {
                OperationCode = (int)eOperationCode.Cancel,
                CurrencyCode = CurrencyCode,
                Amount = cancelCardPayInfo.Amount.ToString(),
                AuthorizationCode = cancelCardPayInfo.AuthorizationCode,
                TerminalID = TerminalId,
                ReferenceNumber = cancelCardPayInfo.RRN,
            };
            // A partial cancel sends the original sum in AdditionalAmount, e.g. Amount 500 with
            // InitialAmount 1000 sends AdditionalAmount "1000"; a full cancel leaves it unset.
            if (cancelCardPayInfo.Amount < cancelCardPayInfo.InitialAmount)
            {
                dcPacket.AdditionalAmount = cancelCardPayInfo.InitialAmount.ToString();
            }
            Task.Factory.StartNew(() =>
            {
                var isOk = InvokeCommand(dcPacket, cancelCardPayInfo.CommandId);
                Logger.Debug($"Cancel result: {(isOk ? "Ok" : "Error")}");
            });
        }

        /// <summary>
        /// The packet is built inside the task. For Type Sale a new reference number is generated
        /// and the completion-reversal flag is set, which makes ParseCheckResult send a second
        /// Refund packet flagged CardAuthorizationReversal; for other types the given RRN is
        /// reused.
        /// </summary>
        public void Refund(CancelCardPayInfo refundCardPayInfo)
        {
            Logger.Debug($"Request: Refund [{refundCardPayInfo}]");
            if (refundCardPayInfo.Amount <= 0)
            {
                Logger.Warn("Неверный параметр 'Amount'");
                OnOperationChanged(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "Неверный параметр 'Amount'" }, refundCardPayInfo.CommandId);
                return;
            }
            Task.Factory.StartNew(() =>
            {
                var dcPacket = new SAPacket
                {
                    OperationCode = (int)eOperationCode.Refund,
                    CurrencyCode = CurrencyCode,
                    Amount = refundCardPayInfo.Amount.ToString(),
                    TerminalID = TerminalId,
                    ReferenceNumber = refundCardPayInfo.Type != ePosPayType.Sale ? refundCardPayInfo.RRN : TerminalId + DateTime.Now.ToString("HHmmss"),
                    AuthorizationCode = refundCardPayInfo.AuthorizationCode,
                };
                if (refundCardPayInfo.Type == ePosPayType.Sale)
                {
                    var additionalData = "ADDITIONAL_DATA";
                    dcPacket.AdditionalData = "ADDITIONAL_DATA_PREFIX" + additionalData;
                    dcPacket.ProcessingFlag = (int)eProcessingFlag.CardAuthorizedCompletionReversal;
                }
                // The authorization code is passed separately so that a response with an empty
                // code inherits it, which happens only when the request carries one of the four
                // card-authorization flags.
                var isOk = InvokeCommand(dcPacket, refundCardPayInfo.CommandId, refundCardPayInfo.AuthorizationCode);
                Logger.Debug($"Refund result: {(isOk ? "Ok" : "Error")}");
            });
        }

        /// <summary>
        /// Maps the report type onto the packet: CurrentReport becomes MerchantReport with
        /// Scheduled, ClosedShiftReport becomes MerchantReport with Needed, and any other value,
        /// including the default, becomes CloseBatch. Results are raised through
        /// ReconciliationFinish.
        /// </summary>
        public void AcquiringReport(eAcquiringReportType type = eAcquiringReportType.TotalForTheDay, Guid? commandId = null)
        {
            Logger.Debug($"Request: AcquiringReport [type = {type}; commandId = {(commandId.HasValue ? string.Format("{{{0}}}", commandId.Value) : "")}]");
            var dcPacket = new SAPacket();
            if (type == eAcquiringReportType.CurrentReport)
            {
                dcPacket.OperationCode = (int)eOperationCode.MerchantReport;
                dcPacket.CommandMode2 = (int)eCommandMode2.Scheduled;
            }
            else if (type == eAcquiringReportType.ClosedShiftReport)
            {
                dcPacket.OperationCode = (int)eOperationCode.MerchantReport;
                dcPacket.CommandMode2 = (int)eCommandMode2.Needed;
            }
            else dcPacket.OperationCode = (int)eOperationCode.CloseBatch;

            dcPacket.TerminalID = TerminalId;
            Task.Factory.StartNew(() =>
            {
                var isOk = InvokeCommand(dcPacket, commandId);
                Logger.Debug($"Request: AcquiringReport result: {(isOk ? "Ok" : "Error")}");
            });
        }

        /// <summary>
        /// Reduces the detailed result to success or failure; failure details have already been
        /// sent as OperationError events.
        /// </summary>
        private bool InvokeCommand(ISAPacket request, Guid? commandId = null, string authorizationCode = null)
        {
            return InvokeCommandWithResult(request, commandId, authorizationCode) != null;
        }

        /// <summary>
        /// Performs one full DCLink cycle: InitResources, Exchange, response parsing, FreeResources
        /// and Dispose. Every failure path raises OperationError with the command id and returns
        /// null, including exceptions thrown while parsing.
        /// </summary>
        private BankTransactionInfo InvokeCommandWithResult(ISAPacket request, Guid? commandId = null, string authorizationCode = null)
        {
            // An Info request arriving during another operation is skipped rather than queued
            // behind the lock.
            if (request.OperationCode == (int)eOperationCode.Info && IsProcess) return null;
            // For a non-Info request without a known terminal id, a ping runs first;
            // ParseCheckResult stores the id from its response, which is then copied into this
            // request.
            if (request.OperationCode != (int)eOperationCode.Info && string.IsNullOrEmpty(TerminalId))
            {
                Ping();
                request.TerminalID = TerminalId;
            }
            lock (_operationLock)
                try
                {
                    Logger.Debug($"Request: {request.ToJson(false, false, false, true)}{(!commandId.HasValue ? "" : $"\t[{commandId.Value}]")}");
                    IsProcess = true;
                    DCLink dcLink = new DCLink();
                    try
                    {
                        var initResult = dcLink.InitResources();
                        if (initResult != 0)
                        {
                            Logger.Warn($"Инициализация БПА завершилась с ошибкой ({initResult}): {dcLink.ErrorDescription}");
                            State = eDeviceStatus.Error;
                            ++ErrorsCount;
                            string str = GetExceptionText(initResult);
                            var bpoInitError = new BankTransactionInfo { Error = string.Format("Инициализация БПА завершилась с ошибкой ({0}): {1}", initResult, string.IsNullOrEmpty(str) ? dcLink.ErrorDescription : str) };
                            OnOperationChanged(eBankProcessingOperationEvents.OperationError, bpoInitError, commandId);
                            dcLink.FreeResources();
                            return null;
                        }

                        ISAPacket response = new SAPacket();
                        // CloseBatch and merchant reports can take longer, so they get
                        // TimeoutVoid.
                        var timeout = request.OperationCode == (int)eOperationCode.CloseBatch || request.CommandMode2 == (int)eCommandMode2.Scheduled || request.CommandMode2 == (int)eCommandMode2.Needed ? TimeoutVoid : Timeout;
                        var resultCode = dcLink.Exchange(ref request, ref response, timeout);
                        if (response != null) Logger.Debug($"Response(Code = {(eOperationCode)request.OperationCode}): {response.ToJson(false, false, false, true)}");
                        if (resultCode != 0)
                        {
                            Logger.Warn($"Response(Code = {(eOperationCode)response.OperationCode}; DCLinkResult = {resultCode}; DeviceResult = {dcLink.ErrorDescription}; Status = {(eStatusCodes)response.Status})");
                            ++ErrorsCount;
                            string str = GetExceptionText(resultCode);
                            dcLink.FreeResources();
                            var bpoInitError = new BankTransactionInfo { Error = string.Format("Инициализация БПА завершилась с ошибкой ({0}): {1}", resultCode, string.IsNullOrEmpty(str) ? dcLink.ErrorDescription : str) };
                            OnOperationChanged(eBankProcessingOperationEvents.OperationError, bpoInitError, commandId);
                            return null;
                        }
                        // Copying the request's flag into the response lets ParseCheckResult tell
                        // a first authorization from its follow-up: completion and reversal flags
                        // keep it from sending yet another confirmation, so the chain stops after
                        // one extra packet.
                        if (request.ProcessingFlag == (int)eProcessingFlag.CardAuthorization
                            || request.ProcessingFlag == (int)eProcessingFlag.CardAuthorizedComplition
                            || request.ProcessingFlag == (int)eProcessingFlag.CardAuthorizedCompletionReversal
                            || request.ProcessingFlag == (int)eProcessingFlag.CardAuthorizationReversal)
                        {
                            if (string.IsNullOrEmpty(response.AuthorizationCode)) response.AuthorizationCode = authorizationCode;
                            if (string.IsNullOrEmpty(response.ReferenceNumber)) response.ReferenceNumber = request.ReferenceNumber;
                            response.ProcessingFlag = request.ProcessingFlag;
                        }
                        var bpoResult = ParseCheckResult(response, commandId);
                        dcLink.FreeResources();
                        return bpoResult;
                    }
                    finally { if (dcLink != null) ((IDisposable)dcLink).Dispose(); }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, $"Request: {(eOperationCode)request.OperationCode}{(!commandId.HasValue ? "" : $"\t[{commandId.Value}]")}");
                    var bpoError = new BankTransactionInfo { Error = ex.Message ?? "" };
                    OnOperationChanged(eBankProcessingOperationEvents.OperationError, bpoError, commandId);
                    return null;
                }
                finally { IsProcess = false; }
        }

        /// <summary>
        /// Any exception here, such as a date in an unexpected format, propagates to the catch in
        /// InvokeCommandWithResult and becomes an OperationError event.
        /// </summary>
        private BankTransactionInfo ParseCheckResult(ISAPacket packet, Guid? commandId = null)
        {
            if (packet == null)
            {
                var bpoInitError = new BankTransactionInfo { Error = "Пустой ответ от терминала" };
                OnOperationChanged(eBankProcessingOperationEvents.OperationError, bpoInitError, commandId);
                return null;
            }
            var operationType = (eOperationCode)packet.OperationCode;
            eStatusCodes status = (eStatusCodes)packet.Status;
            // A null TerminalID in the response keeps the cached id.
            TerminalId = packet.TerminalID ?? TerminalId;
            // Saves settings when none were stored yet or the device reports a different non-empty
            // id, so the next Init can skip the discovery ping.
            if (string.IsNullOrEmpty(Settings.TerminalId) || (!string.IsNullOrEmpty(TerminalId) && Settings.TerminalId != TerminalId))
            {
                Logger.Debug($"Штатное изменение номера терминала: {TerminalId}");
                Settings.TerminalId = TerminalId;
                SettingsDataManager.Settings.BankProcessingSettings = Settings;
                SettingsDataManager.SaveSettings();
            }
            //Слип-чек записывается в поле ReceiptData в теге Receipt
            var receipt = packet.ReceiptData;
            if (!string.IsNullOrEmpty(receipt))
            {
                //выделяем только информацию о слип-чеке между тегами <Receipt></Receipt>
                int start = receipt.IndexOf("<Receipt>");
                int end = receipt.IndexOf("</Receipt>");
                // When both tags are found in order, keeps only the text between them; the
                // following replacements also strip stray tags and CDATA markers and trim
                // surrounding CR and LF characters.
                if (end > 0 && start < end) receipt = receipt.Substring(start + "<Receipt>".Length, end - start - "<Receipt>".Length);

                receipt = receipt.Replace("<Receipt>", "")
                                 .Replace("</Receipt>", "")
                                 .Replace("<![CDATA[", "")
                                 .Replace("]]>", "")
                                 .Trim('\r', '\n');
            }
            // The amount arrives in minor units as a string, e.g. "12345" becomes 123.45. Only
            // sales take their time from the packet, preferring TerminalDateTime over
            // DateTimeHost, both parsed as dd.MM.yyyy HH:mm:ss; other operations and packets with
            // both fields empty use the local clock.
            var result = new BankTransactionInfo
            {
                Amount = Convert.ToDecimal(packet.Amount) / 100,//передается в копейках,
                AuthCode = packet.AuthorizationCode,
                CardNo = packet.PAN,
                CardValidThru = packet.CardExpiryDate,
                DateTime = operationType != eOperationCode.Sale ? DateTime.Now :
                                                           !string.IsNullOrEmpty(packet.TerminalDateTime) ? DateTime.ParseExact(packet.TerminalDateTime, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) :
                                                                                                            !string.IsNullOrEmpty(packet.DateTimeHost) ? DateTime.ParseExact(packet.DateTimeHost, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) : DateTime.Now,
                Slip = receipt,//<Receipt>
                ResponseCode = packet.ResponseCodeHost,
                TerminalNo = packet.TerminalID,
                ResponseText = packet.TextResponse,
                MerchantCode = packet.MerchantID,
                ReceiptNumber = operationType == eOperationCode.Sale ? (long.TryParse(packet.VoidCreditCount, out var count) ? count : 0) : 0,
                RRN = packet.ReferenceNumber,
            };

            // The serial number is rebuilt from the terminal id whenever one is known; otherwise
            // it stays as it was.
            SerialNumber = !string.IsNullOrEmpty(TerminalId) ? $"Терминал №{TerminalId}" : SerialNumber;

            // A first-stage Sale or Refund whose status is Undefined or whose host code is one of
            // the listed values is confirmed with a follow-up packet instead of being reported;
            // everything else, including follow-up responses, goes to the event mapping below.
            if ((status == eStatusCodes.Undefined
                || result.ResponseCode == "00"
                || result.ResponseCode == "85"
                || result.ResponseCode == "91"
                || result.ResponseCode == "XX")
                && (operationType == eOperationCode.Sale || operationType == eOperationCode.Refund)
                && packet.ProcessingFlag != (int)eProcessingFlag.CardAuthorizedComplition
                && packet.ProcessingFlag != (int)eProcessingFlag.CardAuthorizationReversal)
                ConfirmOperation(operationType, result, commandId);
            else OnOperationChanged(operationType, result, status, packet, commandId);
            return result;
        }

        /// <summary>
        /// Runs on a new task because it is called while _operationLock is held; the follow-up
        /// exchange waits for the lock until the current one has finished. The amount is converted
        /// back to minor units, e.g. 123.45 becomes 12345.
        /// </summary>
        private void ConfirmOperation(eOperationCode operationType, BankTransactionInfo result, Guid? commandId)
        {
            Logger.Debug($"Confirm operation '{operationType}' [{commandId}], bpo = {result}");
            Task.Factory.StartNew(() =>
            {
                if (operationType == eOperationCode.Sale)
                {
                    var dcPacket = new SAPacket
                    {
                        OperationCode = (int)eOperationCode.Sale,
                        CurrencyCode = CurrencyCode,
                        Amount = ((int)(result.Amount * 100)).ToString(),
                        ProcessingFlag = (int)eProcessingFlag.CardAuthorizedComplition,
                        AuthorizationCode = result.AuthCode,
                        TerminalID = TerminalId,
                    };
                    var isOk = InvokeCommand(dcPacket, commandId, result.AuthCode);
                    Logger.Debug($"Sale completion result: {(isOk ? "Ok" : "Error")}");
                }
                else if (operationType == eOperationCode.Refund)
                {
                    var dcPacket = new SAPacket
                    {
                        OperationCode = (int)eOperationCode.Refund,
                        CurrencyCode = CurrencyCode,
                        Amount = ((int)(result.Amount * 100)).ToString(),
                        ProcessingFlag = (int)eProcessingFlag.CardAuthorizationReversal,
                        AuthorizationCode = result.AuthCode,
                        ReferenceNumber = result.RRN,
                        TerminalID = TerminalId,
                    };
                    var isOk = InvokeCommand(dcPacket, commandId, result.AuthCode);
                    Logger.Debug($"Refund completion result: {(isOk ? "Ok" : "Error")}");
                }
            });
        }

        /// <summary>
        /// Maps a parsed response to a single event. Info raises none. A Sale raises Confirmation
        /// unless its status is neither Ok nor Connecting and is either a defined status value or a
        /// device reset text with a non-00 host code. Cancel and Refund raise FullOperationFinished
        /// on Ok, Connecting, or an undefined status with reset text or host code 00. Reports go to
        /// ReconciliationFinish, and every other case falls through to OperationError.
        /// </summary>
        private void OnOperationChanged(eOperationCode operationType, BankTransactionInfo result, eStatusCodes status, ISAPacket packet, Guid? commandId = null)
        {
            switch (operationType)
            {
                case eOperationCode.Info:
                    return;
                case eOperationCode.Sale:
                    if (status != eStatusCodes.Ok && status != eStatusCodes.Connecting
                        && (Enum.IsDefined(typeof(eStatusCodes), packet.Status)
                            || (packet.TextResponse?.ToUpper() == "DEVICE RESET REQUEST" && packet.ResponseCodeHost?.ToUpper() != "00")))
                        break;
                    OnOperationChanged(eBankProcessingOperationEvents.Confirmation, result, commandId);
                    return;
                case eOperationCode.Cancel:
                case eOperationCode.Refund:
                    if (status == eStatusCodes.Ok || status == eStatusCodes.Connecting
                        || (!Enum.IsDefined(typeof(eStatusCodes), packet.Status)
                            && (packet.TextResponse?.ToUpper() == "DEVICE RESET REQUEST" || packet.ResponseCodeHost?.ToUpper() == "00")))
                    {
                        OnOperationChanged(eBankProcessingOperationEvents.FullOperationFinished, result, commandId);
                        return;
                    }
                    break;
                case eOperationCode.MerchantReport:
                    // CommandMode2 is read from the response packet; a merchant report without
                    // Needed or Scheduled there is treated as an error.
                    if (packet.CommandMode2 != (int)eCommandMode2.Needed && packet.CommandMode2 != (int)eCommandMode2.Scheduled) break;
                    OnOperationChanged(result, status == eStatusCodes.Ok || packet.ResponseCodeHost?.ToUpper() == "00" ? eBankProcessingOperationEvents.FullOperationFinished : eBankProcessingOperationEvents.OperationError, commandId);
                    return;
                case eOperationCode.CloseBatch:
                    OnOperationChanged(result, status == eStatusCodes.Ok || packet.ResponseCodeHost?.ToUpper() == "00" ? eBankProcessingOperationEvents.FullOperationFinished : eBankProcessingOperationEvents.OperationError, commandId);
                    return;
            }
            // Fallback for every case that breaks out of the switch and for unlisted operation
            // codes: the terminal's text becomes the error message.
            result.Error = packet.TextResponse;
            OnOperationChanged(eBankProcessingOperationEvents.OperationError, result, commandId);
        }

        /// <summary>
        /// Only result code 13 has its own message; any other code returns an empty string, and
        /// callers then fall back to DCLink's ErrorDescription.
        /// </summary>
        private string GetExceptionText(int initResult)
        {
            string str = String.Empty;
            switch (initResult)
            {
                default: break;
                case 13:
                    {
                        str = "Превышено время ожидания ответа от терминала";
                        break;
                    }
            }
            return str;
        }

        /// <summary>
        /// The delegate is copied to a local before the null check, so a handler removed between
        /// the check and the call cannot cause a null reference. Handlers run synchronously, on the
        /// worker thread and under _operationLock for exchange results.
        /// </summary>
        private void OnOperationChanged(eBankProcessingOperationEvents operation, BankTransactionInfo result = null, Guid? commandId = null)
        {
            Logger.Debug($"Sending event '{operation}', bpo = {result}{(!commandId.HasValue ? "" : $"\t[{commandId.Value}]")}");
            var handler = OperationChanged;
            if (handler == null) return;
            else handler.Invoke(this, new BankProcessingEventArgs(operation, result, commandId));
        }
        /// <summary>
        /// Same pattern as the overload above, but raises ReconciliationFinish; the reversed
        /// parameter order is what separates the two overloads.
        /// </summary>
        private void OnOperationChanged(BankTransactionInfo result, eBankProcessingOperationEvents operation, Guid? commandId = null)
        {
            Logger.Debug($"Sending event '{operation}', bpo = {result}{(!commandId.HasValue ? "" : $"\t[{commandId.Value}]")}");
            var handler = ReconciliationFinish;
            if (handler == null) return;
            else handler.Invoke(this, new BankProcessingEventArgs(operation, result, commandId));
        }
    }
}
