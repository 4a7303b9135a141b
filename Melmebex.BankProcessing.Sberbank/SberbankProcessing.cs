/*
 * Connects the device framework to a Sberbank card terminal through SberbankPaymentClient. Init
 * loads JSON settings and builds the client from an EndpointData.txt file in the same folder as
 * the configured connection file. It then either reports that connection result or pings the
 * terminal. Sale, Cancel and Refund check the client, the amount and the pay type, report any
 * rejection through OperationChanged, and otherwise pass a command to the client. Results from the
 * client's ProcessingEvent and TransactionEvent are re-raised as OperationChanged and
 * ReconciliationFinish with this device as sender. Until Init creates the client, every operation
 * reports that the device is disconnected.
 */
using System;
using System.IO;
using NLog;
using Melmebex.BankProcessing.Sberbank.External;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using IBankProcessing = Melmebex.Core.Devices.Interfaces.IBankProcessing;

namespace Melmebex.BankProcessing.Sberbank
{
    public class SberbankProcessing : GenericDevice<IBankProcessing>, IBankProcessing
    {
        #region Constructors

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Default connection file. Only its directory is used, because InitNativeBankProcessing
        /// swaps the file name for EndpointData.txt.
        /// </summary>
        private static readonly string _endpointPath = "C:\\Participant\\ComSettings.ini";

        public SberbankProcessing()
        {
            logger.Debug("Создание экземпляра Безналичного терминала Сбербанк.");
        }

        #endregion

        #region Fields

        /// <summary>
        /// Null until Init gets past the EndpointData.txt check; replaced by a new instance on each
        /// later Init.
        /// </summary>
        private SberbankPaymentClient _sberbank;

        /// <summary>
        /// Together with _secondsInterval, this throttles DoCheck so it pings at most once per
        /// interval after this moment.
        /// </summary>
        private DateTime _lastPollDataCheck = DateTime.Now;
        private int _secondsInterval = 60;

        #endregion

        #region Interface implementation


        #region Properties

        /// <summary>
        ///     Параметры подключения
        /// </summary>
        /// <returns></returns>
        public Core.Models.Devices.BankProcessing.BankProcessingSettings Settings { get; private set; } = new Core.Models.Devices.BankProcessing.BankProcessingSettings
        {
            ConnectionFilePath = _endpointPath
        };

        /// <summary>
        ///     Признак, что выполняется операция
        /// </summary>
        /// <returns></returns>
        public bool InProgress
        {
            get
            {
                // Reads the field once so the null check and the property read use the same
                // instance, even if Init replaces the field in between. With no client, the result
                // is false.
                var progress = _sberbank;
                return progress?.IsSessionOpen ?? false;
            }
        }

        /// <summary>
        ///     Тип устройства
        /// </summary>
        /// <returns></returns>
        public override eDeviceType Type => eDeviceType.BankProcessing;

        /// <summary>
        ///     Наименование устройства
        /// </summary>
        /// <returns></returns>
        public override string Name => "Сбербанк";

        /// <summary>
        ///     Тип подключения
        /// </summary>
        /// <returns></returns>
        public override eConnectionType ConnectionType => eConnectionType.Driver;

        /// <summary>
        /// Установка параметров подключения
        /// </summary>
        /// <returns></returns>
        public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            // The whole settings JSON is logged when present; an empty or null value logs an empty
            // string.
            logger.Debug($"Вызов метода Init, startPeriodicPing: {startPeriodicPing}, jsonSettings: {(string.IsNullOrEmpty(jsonSettings) ? string.Empty : $"не пустой параметр {jsonSettings}")}");

            try
            {
                // Десериализация параметров устройства
                if (!string.IsNullOrEmpty(jsonSettings))
                    Settings = jsonSettings.JsonToObject<Core.Models.Devices.BankProcessing.BankProcessingSettings>();
                else
                {
                    // Without settings, Init stops here: Settings keeps its previous value and
                    // IsInitialized is not set.
                    State = eDeviceStatus.Offline;
                    logger.Warn("Параметры устройства не переданы");
                    return new PollDeviceInfo { Result = false, Error = "Параметры устройства не переданы" };
                }

                // A deserialized object with no connection path falls back to the default, so the
                // EndpointData.txt lookup always has a directory to use.
                Settings.ConnectionFilePath = string.IsNullOrEmpty(Settings.ConnectionFilePath) ? _endpointPath : Settings.ConnectionFilePath;

                State = eDeviceStatus.NotInit;
                string bankModel;
                // bankModel receives the error text when EndpointData.txt is missing; otherwise it
                // stays empty.
                var connected = InitNativeBankProcessing(out bankModel);
                // When LastConnectionStatus is false, the result of building the client is
                // reported directly and no Ping is sent. Otherwise Ping alone decides the state
                // and the result. In both branches IsInitialized becomes true even if the terminal
                // was not reached.
                if (Settings.LastConnectionStatus == false)
                {
                    State = connected ? eDeviceStatus.Online : eDeviceStatus.Offline;
                    IsInitialized = true;
                    return new PollDeviceInfo { Result = connected, Error = bankModel };
                }

                var result = Ping();
                IsInitialized = true;

                return result;
            }
            catch (Exception e)
            {
                logger.Warn(e, "Не удалось установить подключение к устройству");
                State = eDeviceStatus.Offline;
            }

            // Reached only when an exception was caught above.
            return new PollDeviceInfo { Result = false };
        }

        private bool InitNativeBankProcessing(out string bankProcessingModel)
        {
            bankProcessingModel = string.Empty;

            var path = string.Empty;

            if (!string.IsNullOrEmpty(Settings.ConnectionFilePath))
            {
                // Only the directory of the settings path is kept. For example, a setting of
                // D\ComSettings.ini makes the client read D\EndpointData.txt.
                path = Path.Combine(Path.GetDirectoryName(Settings.ConnectionFilePath), "EndpointData.txt");
            }
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                logger.Error("Путь к настройкам не был выставлен");
                bankProcessingModel = "Путь к настройкам не был выставлен";
                return false;
            }

            // Handlers are detached before the old client is disposed, so it can no longer raise
            // events through this device after being replaced.
            if (_sberbank != null)
            {
                _sberbank.TransactionEvent -= PublishReconciliationFinish;
                _sberbank.ProcessingEvent -= PublishOperationChanged;
                _sberbank?.Dispose();
            }

            _sberbank = new SberbankPaymentClient(path);

            _sberbank.TransactionEvent += PublishReconciliationFinish;
            _sberbank.ProcessingEvent += PublishOperationChanged;

            // An empty terminal number is treated as no connection. The new client is still kept
            // and subscribed, so Ping can retry it later.
            _sberbank.UpdateTerminalNumber();

            logger.Debug($"Полученная модель эквайрингового терминала: {path}");

            if (string.IsNullOrEmpty(_sberbank.TerminalNumber))
            {
                logger.Error("Нет подключение к устройству");
                return false;
            }

            return true;
        }

        protected override void DoCheck()
        {
            logger.Trace($"Выполнение метода базового класса по проверки связи DoCheck");

            // Example: with _lastPollDataCheck at T and a 60-second interval, calls before T+60s
            // return without touching the terminal or State.
            if (_lastPollDataCheck.AddSeconds(_secondsInterval) > DateTime.Now)
                return;

            State = Ping(forced: false).Result ? eDeviceStatus.Online : eDeviceStatus.Offline;
        }

        /// <summary>
        ///     Проверка связи: состояние терминала и его номер
        /// </summary>
        public override PollDeviceInfo Ping(bool forced = false)
        {
            // Sends the Init command as a readiness probe. With no client, the result is false and
            // the device goes offline.
            var ready = _sberbank?.ExecuteCommand(eCommandType.Init) ?? false;
            State = ready ? eDeviceStatus.Online : eDeviceStatus.Offline;
            return new PollDeviceInfo { Result = ready, Error = ready ? null : "Терминал не готов" };
        }

        #endregion

        #endregion

        #region Events
        /// <summary>
        /// Raised for outcomes of Sale, Cancel and Refund: local validation errors raised here and
        /// events forwarded from the client's ProcessingEvent.
        /// </summary>
        public event EventHandler<BankProcessingEventArgs> OperationChanged;

        /// <summary>
        /// Raised for report results forwarded from the client's TransactionEvent, and for
        /// AcquiringReport being called with no client.
        /// </summary>
        public event EventHandler<BankProcessingEventArgs> ReconciliationFinish;

        #endregion

        #region Event's methods
        /// <summary>
        ///     Выполнить продажу
        /// </summary>
        /// <param name="cardPayInfo">Данные заказа</param>
        public void Sale(CardPayInfo cardPayInfo)
        {
            // If Init has not created a client, the caller learns about it only through
            // OperationChanged, tagged with its CommandId.
            var progress = _sberbank;
            if (progress == null)
            {
                var opredError = OperationChanged;
                opredError?.Invoke(this, new BankProcessingEventArgs(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "OperationChangedError: устройство эквайринга отключено" }, cardPayInfo.CommandId));
                return;
            }

            // Zero and negative amounts are rejected here and never reach the terminal.
            if (cardPayInfo.Amount <= 0)
            {
                logger.Warn("Выполняется операция на нулевую оплату");

                var opredError = OperationChanged;
                opredError?.Invoke(this, new BankProcessingEventArgs(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "OperationChangedError: Сумма к обработке должна быть больше 0" }, cardPayInfo.CommandId));
                return;
            }

            // Операция выполняется на эквайринговом терминале
            if (!IfProcessingType(cardPayInfo.Type, cardPayInfo.CommandId))
            {
                return;
            }
            // A sale passes the amount and CommandId, with null in the RRN position.
            _sberbank?.ExecuteCommand(eCommandType.Payment, false, false, cardPayInfo.Amount, null, cardPayInfo.CommandId);
        }

        /// <summary>
        ///     Отмена операции
        /// </summary>
        /// <param name="cancelCardPayInfo">Данные для отмены</param>
        public void Cancel(CancelCardPayInfo cancelCardPayInfo)
        {
            // Follows the same checks as Sale: client present, amount positive, pay type accepted.
            var progress = _sberbank;

            if (progress == null)
            {
                var opredError = OperationChanged;
                opredError?.Invoke(this, new BankProcessingEventArgs(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "OperationChangedError: устройство эквайринга отключено" }, cancelCardPayInfo.CommandId));
                return;
            }

            if (cancelCardPayInfo.Amount <= 0)
            {
                logger.Warn("Выполняется операция на нулевую сумму");

                var opredError = OperationChanged;
                opredError?.Invoke(this, new BankProcessingEventArgs(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "OperationChangedError: Сумма к обработке должна быть больше 0" }, cancelCardPayInfo.CommandId));
                return;
            }

            // Операция выполняется на эквайринговом терминале
            if (!IfProcessingType(cancelCardPayInfo.Type, cancelCardPayInfo.CommandId))
            {
                return;
            }
            // Unlike Sale, this passes the request's RRN along with the amount.
            _sberbank?.ExecuteCommand(eCommandType.Cancellation, false, false, cancelCardPayInfo.Amount, cancelCardPayInfo.RRN, cancelCardPayInfo.CommandId);
        }

        /// <summary>
        ///     Возврат
        /// </summary>
        /// <param name="cancelCardPayInfo">Данные для возврата</param>
        public void Refund(CancelCardPayInfo cancelCardPayInfo)
        {
            // Follows the same checks as Sale and Cancel before sending the Refund command.
            var progress = _sberbank;

            if (progress == null)
            {
                var opredError = OperationChanged;
                opredError?.Invoke(this, new BankProcessingEventArgs(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "OperationChangedError: устройство эквайринга отключено" }, cancelCardPayInfo.CommandId));
                return;
            }

            if (cancelCardPayInfo.Amount <= 0)
            {
                logger.Warn("Выполняется операция на нулевую сумму");

                var opredError = OperationChanged;
                opredError?.Invoke(this, new BankProcessingEventArgs(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "OperationChangedError: Сумма к обработке должна быть больше 0" }, cancelCardPayInfo.CommandId));
                return;
            }

            // Операция выполняется на эквайринговом терминале
            if (!IfProcessingType(cancelCardPayInfo.Type, cancelCardPayInfo.CommandId))
            {
                return;
            }
            // By this point the client was checked non-null above, so no null-conditional call is
            // needed.
            _sberbank.ExecuteCommand(eCommandType.Refund, false, false, cancelCardPayInfo.Amount, cancelCardPayInfo.RRN, cancelCardPayInfo.CommandId);
        }

        /// <summary>
        ///     Отчет эквайинга
        /// </summary>
        /// <param name="type">Тип отчета</param>
        public void AcquiringReport(eAcquiringReportType type = eAcquiringReportType.Short, Guid? commandId = null)
        {
            // Errors here go through ReconciliationFinish rather than OperationChanged, matching
            // the event that carries report results.
            if (_sberbank == null)
            {
                var opredError = ReconciliationFinish;
                opredError?.Invoke(this, new BankProcessingEventArgs(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "ReconciliationError: устройство эквайринга отключено" }, commandId));
                return;
            }

            // A report carries amount 0 and no RRN. The report type, Short by default, is passed
            // as the last argument.
            _sberbank.ExecuteCommand(eCommandType.PaymentResult, false, false, 0, null, commandId, type);
        }

        #endregion

        #region Helper's methods

        /// <summary>
        /// Replaces the client as sender with this device. The local copy guards against a
        /// subscriber detaching between the null check and the call.
        /// </summary>
        private void PublishOperationChanged(object sender, BankProcessingEventArgs args)
        {
            var opred = OperationChanged;
            opred?.Invoke(this, args);
        }

        private void PublishReconciliationFinish(object sender, BankProcessingEventArgs args)
        {
            var opred = ReconciliationFinish;
            opred?.Invoke(this, args);
        }

        /// <summary>
        /// Only Unsigned is rejected; any other pay type passes. On rejection, the error event is
        /// raised here, so callers only need to return.
        /// </summary>
        private bool IfProcessingType(ePosPayType type, Guid? commandId)
        {
            switch (type)
            {
                case ePosPayType.Unsigned:
                    logger.Warn("Полученный параметр оплаты: Unsigned. Данный тип оплаты не реализован");
                    var opred = OperationChanged;
                    opred?.Invoke(this, new BankProcessingEventArgs(eBankProcessingOperationEvents.OperationError, new BankTransactionInfo { Error = "OperationChangedError: ошибка выполнения операции" }, commandId));
                    return false;
            }

            return true;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Handlers are detached before the client is disposed, so no events reach subscribers
        /// during teardown.
        /// </summary>
        public override void Dispose()
        {
            if (IsDisposed)
                return;

            logger.Info("Освобождение ресурсов устройства. Количество ошибок: {0}", ErrorsCount);
            logger.Debug("Отключение от эквайрингового терминала");

            try
            {
                if (_sberbank != null)
                {
                    _sberbank.ProcessingEvent -= PublishOperationChanged;
                    _sberbank.TransactionEvent -= PublishReconciliationFinish;
                    _sberbank.Dispose();
                }
            }
            catch (Exception e)
            {
                // A failure while releasing the client is logged and swallowed, so Dispose does
                // not throw to its caller.
                logger.Warn(e, "Ошибка при освобождении ресурсов устройства");
            }
        }

        #endregion
    }
}
