using Melmebex.BankProcessing.Selnevel.Communication;
using Melmebex.BankProcessing.Selnevel.Communication.BER;
using Melmebex.BankProcessing.Selnevel.Communication.Protocol;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Melmebex.BankProcessing.Selnevel
{
    /// <summary>
    /// Банковский терминал Selnevel: запросы BER-TLV в сеансе транспортного уровня по TCP (<see cref="TransportSession"/>)
    /// </summary>
    public class SelnevelBankProcessing : GenericDevice<IBankProcessing>, IBankProcessing
    {
        #region Private members

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Код валюты (рубль)
        /// </summary>
        private const int CurrencyCode = 643;
        private const int ConnectTimeout = 5000;

        /// <summary>
        /// Ожидание сообщения терминала, мс: операция ждёт карту и ПИН
        /// </summary>
        private const int ReceiveTimeout = 120000;
        private const int PingPeriod = 60000;

        private readonly object m_LockObj = new object();
        private bool m_InProgress;
        private byte m_SessionId;

        #endregion

        #region Public properties

        public override eDeviceType Type => eDeviceType.BankProcessing;

        public override string Name => "Selnevel";

        public override eConnectionType ConnectionType => eConnectionType.TCP;

        public BankProcessingSettings Settings { get; private set; } = new BankProcessingSettings();

        public bool InProgress => m_InProgress;

        #endregion

        #region Events

        public event EventHandler<BankProcessingEventArgs> OperationChanged;
        public event EventHandler<BankProcessingEventArgs> ReconciliationFinish;

        #endregion

        #region IBankProcessing

        public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            logger.Debug($"Init(startPeriodicPing: {startPeriodicPing}{(string.IsNullOrEmpty(jsonSettings) ? string.Empty : ", jsonSettings: " + jsonSettings)})");
            try
            {
                if (string.IsNullOrEmpty(jsonSettings))
                {
                    State = eDeviceStatus.NotInit;
                    logger.Warn("Не заданы настройки терминала");
                    return new PollDeviceInfo { Result = false, Error = "Не заданы настройки терминала" };
                }

                Settings = jsonSettings.JsonToObject<BankProcessingSettings>(false, false, false);
                ModelName = Name;
                IsInitialized = true;

                var info = Ping(true);
                if (startPeriodicPing)
                {
                    CheckPeriod = PingPeriod;
                    RunCheckTask();
                }

                return info;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Ошибка инициализации терминала");
                State = eDeviceStatus.Error;
                return new PollDeviceInfo { Result = false, Error = ex.Message };
            }
        }

        public override PollDeviceInfo Ping(bool forced = false)
        {
            logger.Trace($"Ping(forced: {forced})");
            if (forced)
                State = eDeviceStatus.Busy;

            SelnevelResult result;
            lock (m_LockObj)
            {
                result = Exchange(Request(eOperationCode.ConnectionTest), null);
            }

            bool success = result.ResultCode == eOperationResult.Success;
            Error = success ? string.Empty : result.Transaction.Message;
            State = success ? eDeviceStatus.Ok : eDeviceStatus.Error;
            logger.Debug($"Ping => {result.ResultCode}");
            return new PollDeviceInfo { Result = success, Error = Error };
        }

        public void Sale(CardPayInfo cardPayInfo)
        {
            logger.Debug($"Sale({cardPayInfo})");
            if (CheckAmount(cardPayInfo))
                Run(eOperationCode.Purchase, cardPayInfo.CommandId, cardPayInfo.Amount);
        }

        public void Cancel(CancelCardPayInfo cancelCardPayInfo)
        {
            logger.Debug($"Cancel({cancelCardPayInfo})");
            if (CheckAmount(cancelCardPayInfo))
                Run(eOperationCode.Cancel, cancelCardPayInfo.CommandId, cancelCardPayInfo.Amount, cancelCardPayInfo.RRN, cancelCardPayInfo.AuthorizationCode);
        }

        public void Refund(CancelCardPayInfo refundCardPayInfo)
        {
            logger.Debug($"Refund({refundCardPayInfo})");
            if (CheckAmount(refundCardPayInfo))
                Run(eOperationCode.Refund, refundCardPayInfo.CommandId, refundCardPayInfo.Amount, refundCardPayInfo.RRN, refundCardPayInfo.AuthorizationCode);
        }

        public void AcquiringReport(eAcquiringReportType type = eAcquiringReportType.Short, Guid? commandId = null)
        {
            logger.Debug($"AcquiringReport(type: {type}, commandId: {commandId})");
            switch (type)
            {
                case eAcquiringReportType.Full:
                    Run(eOperationCode.Reconciliation, commandId);
                    break;
                case eAcquiringReportType.Detail:
                    Run(eOperationCode.FullReport, commandId);
                    break;
                default:
                    Run(eOperationCode.ShortReport, commandId);
                    break;
            }
        }

        #endregion

        #region Protected methods

        protected override void DoCheck()
        {
            if (!InProgress)
                Ping();
        }

        #endregion

        #region Private methods

        private bool CheckAmount(CardPayInfo cardPayInfo)
        {
            if (cardPayInfo.Amount > 0)
                return true;

            logger.Warn("Сумма операции должна быть больше нуля");
            PublishOperationChanged(eBankProcessingOperationEvents.Error,
                new BankTransactionInfo { Error = "Неверная сумма: " + cardPayInfo.Amount }, cardPayInfo.CommandId);
            return false;
        }

        /// <summary>
        /// Выполнить операцию в фоне и опубликовать её результат
        /// </summary>
        private void Run(eOperationCode code, Guid? commandId, int amount = 0, string rrn = null, string authCode = null)
        {
            Task.Factory.StartNew(() =>
            {
                lock (m_LockObj)
                {
                    m_InProgress = true;
                    try
                    {
                        var result = Exchange(Request(code, amount, rrn, authCode), OnIntermediateStatus);
                        logger.Info($"{code} => {result}");

                        var info = result.Transaction.ToBankProcessingTransactionInfo(result.Transaction.Receipt, result);
                        bool success = result.ResultCode == eOperationResult.Success;
                        if (code == eOperationCode.Reconciliation || code == eOperationCode.FullReport || code == eOperationCode.ShortReport)
                            PublishReconciliationFinish(success ? eBankProcessingOperationEvents.ReconciliationOK : eBankProcessingOperationEvents.Error, info, commandId);
                        else
                            PublishOperationChanged(success ? eBankProcessingOperationEvents.Success : eBankProcessingOperationEvents.Error, info, commandId);
                    }
                    finally
                    {
                        m_InProgress = false;
                    }
                }
            });
        }

        /// <summary>
        /// Запрос операции: класс команды, код операции, сумма и валюта, RRN и код авторизации исходной операции
        /// </summary>
        private static BerTag Request(eOperationCode code, int amount = 0, string rrn = null, string authCode = null)
        {
            var tags = new[]
            {
                new BerTag((int)eTag.CommandClass, (byte)eCommandClass.Operation),
                new BerTag((int)eTag.OperationCode, BitConverter.GetBytes((ushort)code)),
                amount > 0 ? new BerTag((int)eTag.Sum, ((long)amount).AsBCD()) : null,
                amount > 0 ? new BerTag((int)eTag.Currency, CurrencyCode.AsBCD(2)) : null,
                string.IsNullOrEmpty(rrn) ? null : new BerTag((int)eTag.RRN, rrn),
                string.IsNullOrEmpty(authCode) ? null : new BerTag((int)eTag.AuthCode, authCode)
            };
            return new BerTag((int)eTag.MainTag, tags.Where(t => t != null).ToArray());
        }

        /// <summary>
        /// Сеанс с терминалом: запрос, затем сообщения терминала (статусы, печать слипа) до результата операции
        /// </summary>
        /// <param name="statusHandler">Получатель промежуточных статусов (null - не сообщать)</param>
        private SelnevelResult Exchange(BerTag request, IntermediateStatusHandler statusHandler)
        {
            var slip = new StringBuilder();
            try
            {
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(Settings.IP, Settings.Port).Wait(ConnectTimeout))
                        throw new SocketException((int)SocketError.TimedOut);

                    var stream = client.GetStream();
                    stream.ReadTimeout = ReceiveTimeout;
                    stream.WriteTimeout = ConnectTimeout;

                    var session = new TransportSession(stream);
                    session.Open(++m_SessionId);
                    session.Send(request.TagBytes);

                    SelnevelResult result = null;
                    while (result == null)
                    {
                        byte[] data = session.Receive();
                        if (data == null)
                            return Failure(eOperationResult.CommunicationError);

                        var message = Helper.DecodeTags(data, 0, data.Length);
                        switch ((eCommandClass)message.GetTag(eTag.CommandClass).AsByte)
                        {
                            case eCommandClass.SendOperationStatus:
                                statusHandler?.Invoke(eBankMessageType.Status, "Статус операции: " + (eProgressStatus)message.GetTag(eTag.ProgressStatus).AsByte);
                                break;
                            case eCommandClass.PrintReceipt:
                                Print(message, slip);
                                break;
                            case eCommandClass.Operation:
                                result = Result(message, slip.ToString());
                                break;
                        }
                    }

                    session.Close();
                    return result;
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is AggregateException)
            {
                logger.Warn(ex, "Нет связи с терминалом");
                return Failure(eOperationResult.NoConnection);
            }
            catch (IOException ex)
            {
                logger.Warn(ex, "Терминал не ответил");
                return Failure(eOperationResult.NoAnswer);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Нештатный ответ терминала");
                return Failure(eOperationResult.AbnormalResponse);
            }
        }

        private static void Print(Message message, StringBuilder slip)
        {
            switch ((ePrintCommandType)message.GetTag(eTag.PrintCommandType).AsByte)
            {
                case ePrintCommandType.PrintLines:
                    foreach (var line in message.AllTags.Where(t => t.Tag == eTag.SlipLine))
                        slip.AppendLine(line.AsUTF8);
                    break;
                case ePrintCommandType.Scrolling:
                    slip.AppendLine();
                    break;
            }
        }

        /// <summary>
        /// Результат операции из ответа терминала: код результата и данные операции
        /// </summary>
        private static SelnevelResult Result(Message message, string receipt)
        {
            var code = (eOperationResult)message.GetTag(eTag.OperationResult).AsInt;
            var date = (DateTime?)Value(message, eTag.OperationDateOnTerminal);
            var time = (DateTime?)Value(message, eTag.OperationTimeOnTerminal);
            return new SelnevelResult(code)
            {
                Transaction = new BankTransaction
                {
                    Terminal = (string)Value(message, eTag.TerminalNumber),
                    InvoiceNumber = (string)Value(message, eTag.TransactionNumber),
                    ReceiptNumber = (int?)Value(message, eTag.ReceiptNumber) ?? 0,
                    AuthCode = (string)Value(message, eTag.AuthCode),
                    CardNumber = (string)Value(message, eTag.CardMask),
                    NameOnCard = (string)Value(message, eTag.OwnerName),
                    OperationTime = date?.Add(time?.TimeOfDay ?? TimeSpan.Zero),
                    Merchant = (string)Value(message, eTag.MerchantID),
                    ReferenceNumber = (string)Value(message, eTag.RRN),
                    ResponseCode = (string)Value(message, eTag.HostResponseCode),
                    Amount = (decimal?)Value(message, eTag.Sum) ?? 0m,
                    Message = code.GetDescription(),
                    Receipt = receipt
                }
            };
        }

        private static object Value(Message message, eTag tag)
        {
            return message.GetTag(tag)?.GetBerTagData();
        }

        private static SelnevelResult Failure(eOperationResult code)
        {
            return new SelnevelResult(code) { Transaction = new BankTransaction { Message = code.GetDescription() } };
        }

        /// <summary>
        /// Промежуточный статус операции - событие журнала без идентификатора команды
        /// </summary>
        private void OnIntermediateStatus(eBankMessageType msgType, string status)
        {
            logger.Debug($"{msgType}: {status}");
            PublishOperationChanged(eBankProcessingOperationEvents.LogMessage, new BankTransactionInfo { ResponseText = status }, null);
        }

        private void PublishOperationChanged(eBankProcessingOperationEvents e, BankTransactionInfo info, Guid? commandId)
        {
            logger.Debug($"OperationChanged({e}, {info}, {commandId})");
            OperationChanged?.Invoke(this, new BankProcessingEventArgs(e, info, commandId));
        }

        private void PublishReconciliationFinish(eBankProcessingOperationEvents e, BankTransactionInfo info, Guid? commandId)
        {
            logger.Debug($"ReconciliationFinish({e}, {info}, {commandId})");
            ReconciliationFinish?.Invoke(this, new BankProcessingEventArgs(e, info, commandId));
        }

        #endregion
    }
}
