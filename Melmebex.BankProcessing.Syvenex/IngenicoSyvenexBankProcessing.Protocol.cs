/*
 * Public card operations: sale, acquiring report, cancellation and refund. Each one validates its
 * input synchronously and raises an Error event at once for a non-positive amount or a missing
 * authorisation code. Otherwise it queues the terminal work on a task and returns without waiting.
 * The work opens its own terminal connection under the mSync lock, forwards terminal messages as
 * log events, and reports the outcome through OperationChanged tagged with the caller's command
 * id. Amounts arrive in hundredths and are divided by 100 before sending, and each run refreshes
 * mLastCheckDateTime so periodic pings are deferred.
 */
using NLog;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.BankProcessing;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melmebex.BankProcessing.Syvenex
{
    /// <summary>
    /// Устройство для реализации операций по работе с эквайринговыми терминалами для Ингенико (Арксу)
    /// </summary>
    public partial class IngenicoSyvenexBankProcessing
    {
        /// <summary>
        /// Операция "Приобретение" 
        /// </summary>
        /// <param name="cardPayInfo"><see cref="T:CardPayInfo" /></param>
        public void Sale(CardPayInfo cardPayInfo)
        {
            IngenicoSyvenexBankProcessing._logger.Debug(string.Format("Попытка выполнить операцию приобретения суммы {0}", (object)cardPayInfo));
            // A zero or negative amount is rejected without touching the terminal. The Error event
            // carries the caller's CommandId so it can be matched to the request.
            if (cardPayInfo.Amount <= 0)
            {
                IngenicoSyvenexBankProcessing._logger.Warn(ResourceStore.LookupString(20795));
                this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                {
                    Error = "Сумма должна быть больше нуля"
                }, cardPayInfo.CommandId);
            }
            else
            {
                // Each call replaces the previous CancellationTokenSource. Its token is only
                // passed to StartNew, which skips a task cancelled before it starts but does not
                // stop one already running.
                this.mCancel = new CancellationTokenSource();
                // This is the Action overload of RaiseAcquiringReport. It takes mSync and converts
                // exceptions into Error events, so the lambda needs no try/catch of its own.
                Task.Factory.StartNew(() => this.RaiseAcquiringReport(() =>
                {
                    using var syvenex2Wrapper = new BankTerminalConnection(this.mCOMPort, this.mBaudValue, this.mСonnectionFilePath, this.mUsbConfigs, this.mAutodetect, this.Settings.ReconciliationType);
                    syvenex2Wrapper.MessageReceived += new MessageHandler(this.RaiseLogMessage);
                    // Amount is in hundredths; for example, 12345 becomes 123.45M, and decimal
                    // division keeps the fractional part exact.
                    DeviceError opResult = syvenex2Wrapper.SendPosPay((decimal)cardPayInfo.Amount / 100M, cardPayInfo.Type);
                    IngenicoSyvenexBankProcessing._logger.Info(string.Format("Результат выполнения операции приобретения: {0}{1}", (object)((decimal)cardPayInfo.Amount / 100m), (object)opResult));
                    if (!string.IsNullOrEmpty(syvenex2Wrapper.LastResponse))
                    {
                        IngenicoSyvenexBankProcessing._logger.Debug("Чек операции приобретения: {0}", (object)syvenex2Wrapper.LastResponse);
                    }

                    // The log handler is detached before the result event is raised, so only
                    // messages from this exchange are forwarded.
                    syvenex2Wrapper.MessageReceived -= new MessageHandler(this.RaiseLogMessage);
                    this.mLastCheckDateTime = DateTime.Now;
                    // A zero result code maps to Success and anything else to Error.
                    // BankTransactionMapper builds the event payload from the current transaction,
                    // the receipt text and the result.
                    this.RaiseOperationChanged(opResult.Code == 0 ? eBankProcessingOperationEvents.Success : eBankProcessingOperationEvents.Error, BankTransactionMapper.ToTransactionInfo(syvenex2Wrapper.CurrentTransaction, syvenex2Wrapper.LastResponse, opResult), cardPayInfo.CommandId);
                }, cardPayInfo.CommandId), this.mCancel.Token);
            }
        }

        /// <summary>
        /// Операция "Эквайринг-отчет" 
        /// </summary>
        /// <param name="type"><see cref="eAcquiringReportType" /></param>
        /// <param name="commandId">GUID ID команды</param>
        public void AcquiringReport(
          eAcquiringReportType type = eAcquiringReportType.Short,
          Guid? commandId = null)
        {
            IngenicoSyvenexBankProcessing._logger.Debug("Попытка выполнить операцию {0}{1}", (object)type, commandId.HasValue ? (object)string.Format("({0})", (object)commandId.Value) : (object)"");
            this.mCancel = new CancellationTokenSource();
            // The task's result is discarded, so callers learn the outcome only from the
            // ReconciliationFinish or Error event.
            Task.Factory.StartNew(() =>
            {
                // The lock is taken here because the report overload with a type argument neither
                // locks nor goes through the Action wrapper. That overload still catches its own
                // exceptions.
                lock (this.mSync)
                    this.RaiseAcquiringReport(type, commandId);
            }, this.mCancel.Token);
        }

        /// <summary>
        /// Операция "Отмена" 
        /// </summary>
        /// <param name="cancelCardPayInfo"><see cref="T:CardPayInfo" /></param>
        public void Cancel(CancelCardPayInfo cancelCardPayInfo)
        {
            IngenicoSyvenexBankProcessing._logger.Debug(string.Format("Попытка выполнить операцию отмены с информацией о платеже {0}", (object)cancelCardPayInfo));
            // Cancellation needs both a positive amount and an authorisation code. Each missing
            // value raises its own Error event, and nothing is sent to the terminal.
            if (cancelCardPayInfo.Amount <= 0)
            {
                IngenicoSyvenexBankProcessing._logger.Warn("Сумма не указна, пробуем получить последнюю операцию с терминала");
                this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                {
                    Error = "Сумма не указана, попробуйте загрузить транзакцию с терминала"
                }, cancelCardPayInfo.CommandId);
            }
            else if (string.IsNullOrEmpty(cancelCardPayInfo.AuthorizationCode))
            {
                IngenicoSyvenexBankProcessing._logger.Warn("Не указан номер авторизации!");
                this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                {
                    Error = "Не указан номер авторизации"
                }, cancelCardPayInfo.CommandId);
            }
            else
            {
                this.mCancel = new CancellationTokenSource();
                Task.Factory.StartNew(() => this.RaiseAcquiringReport(() =>
                {
                    using var syvenex2Wrapper = new BankTerminalConnection(this.mCOMPort, this.mBaudValue, this.mСonnectionFilePath, this.mUsbConfigs, this.mAutodetect, this.Settings.ReconciliationType);
                    syvenex2Wrapper.MessageReceived += new MessageHandler(this.RaiseLogMessage);
                    // ExecutePayment receives the amount converted from hundredths and the
                    // authorisation code; the RRN and payment type of cancelCardPayInfo are not
                    // passed here.
                    DeviceError opResult = syvenex2Wrapper.ExecutePayment((decimal)cancelCardPayInfo.Amount / 100M, cancelCardPayInfo.AuthorizationCode);
                    IngenicoSyvenexBankProcessing._logger.Info(string.Format("Результат выполнения операции отмены: {0}{1}", (object)((decimal)cancelCardPayInfo.Amount / 100m), (object)cancelCardPayInfo.AuthorizationCode, (object)opResult));
                    if (!string.IsNullOrEmpty(syvenex2Wrapper.LastResponse))
                    {
                        IngenicoSyvenexBankProcessing._logger.Debug("Чек операции отмены: {0}", (object)syvenex2Wrapper.LastResponse);
                    }

                    syvenex2Wrapper.MessageReceived -= new MessageHandler(this.RaiseLogMessage);
                    this.mLastCheckDateTime = DateTime.Now;
                    this.RaiseOperationChanged(opResult.Code == 0 ? eBankProcessingOperationEvents.Success : eBankProcessingOperationEvents.Error, BankTransactionMapper.ToTransactionInfo(syvenex2Wrapper.CurrentTransaction, syvenex2Wrapper.LastResponse, opResult), cancelCardPayInfo.CommandId);
                }, cancelCardPayInfo.CommandId), this.mCancel.Token);
            }
        }

        /// <summary>
        /// Операция "Возврат" 
        /// </summary>
        /// <param name="refundCardPayInfo"><see cref="T:CardPayInfo" /></param>
        public void Refund(CancelCardPayInfo refundCardPayInfo)
        {
            IngenicoSyvenexBankProcessing._logger.Debug(string.Format("Попытка выполнить операцию возврата с информацией о платеже {0}", (object)refundCardPayInfo));
            // Refund checks only the amount. RRN, authorisation code and Type are passed through
            // as given, even when empty.
            if (refundCardPayInfo.Amount <= 0)
            {
                IngenicoSyvenexBankProcessing._logger.Warn("Сумма не указна, пробуем получить последнюю операцию с терминала");
                this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                {
                    Error = "Сумма не указана, попробуйте загрузить транзакцию с терминала"
                }, refundCardPayInfo.CommandId);
            }
            else
            {
                this.mCancel = new CancellationTokenSource();
                // Refund does its own locking and exception handling inline instead of using the
                // Action wrapper, because it may talk to the terminal twice on one connection.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        lock (this.mSync)
                        {
                            using var syvenex2Wrapper = new BankTerminalConnection(this.mCOMPort, this.mBaudValue, this.mСonnectionFilePath, this.mUsbConfigs, this.mAutodetect, this.Settings.ReconciliationType);

                            syvenex2Wrapper.MessageReceived += new MessageHandler(this.RaiseLogMessage);
                            // The first attempt sends the amount together with the original RRN,
                            // authorisation code and payment type.
                            DeviceError opResult = syvenex2Wrapper.ExecuteTypedPayment((decimal)refundCardPayInfo.Amount / 100M, refundCardPayInfo.RRN, refundCardPayInfo.AuthorizationCode, refundCardPayInfo.Type);
                            IngenicoSyvenexBankProcessing._logger.Info(string.Format("Результат выполнения операции возврата: {0}", (object)opResult));
                            if (!string.IsNullOrEmpty(syvenex2Wrapper.LastResponse))
                            {
                                IngenicoSyvenexBankProcessing._logger.Debug("Чек операции возврата: {0}", (object)syvenex2Wrapper.LastResponse);
                            }

                            // A second attempt happens only when the result code equals
                            // ConfigValues.gx(73) and both RRN and authorisation code were
                            // supplied. It reuses the open connection and sends the amount alone,
                            // with no RRN, no code and ePosPayType.Undefined.
                            if (opResult.Code == ConfigValues.gx(73))
                            {
                                if (!string.IsNullOrEmpty(refundCardPayInfo.RRN))
                                {
                                    if (!string.IsNullOrEmpty(refundCardPayInfo.AuthorizationCode))
                                    {
                                        IngenicoSyvenexBankProcessing._logger.Info("Завершение предыдущей операции и выполение новой");
                                        // opResult is overwritten, so the final event reflects the
                                        // second attempt rather than the first.
                                        opResult = syvenex2Wrapper.ExecuteTypedPayment((decimal)refundCardPayInfo.Amount / 100M, null, null, ePosPayType.Undefined);
                                        IngenicoSyvenexBankProcessing._logger.Info(string.Format("Результат выполнения операции возврата: {0}", (object)opResult));
                                        if (!string.IsNullOrEmpty(syvenex2Wrapper.LastResponse))
                                            IngenicoSyvenexBankProcessing._logger.Debug("Чек операции возврата: {0}", (object)syvenex2Wrapper.LastResponse);
                                    }
                                }
                            }
                            syvenex2Wrapper.MessageReceived -= new MessageHandler(this.RaiseLogMessage);
                            this.mLastCheckDateTime = DateTime.Now;
                            // The outcome event uses the result, current transaction and receipt
                            // that the connection holds after the last attempt.
                            this.RaiseOperationChanged(opResult.Code == 0 ? eBankProcessingOperationEvents.Success : eBankProcessingOperationEvents.Error, BankTransactionMapper.ToTransactionInfo(syvenex2Wrapper.CurrentTransaction, syvenex2Wrapper.LastResponse, opResult), refundCardPayInfo.CommandId);
                        }
                    }
                    catch (IOException ex)
                    {
                        // Exceptions are logged, counted in ErrorsCount and reported as an Error
                        // event with the refund's CommandId. The lock statement releases mSync as
                        // the exception leaves it.
                        IngenicoSyvenexBankProcessing._logger.Warn((Exception)ex, ResourceStore.LookupString(24075));
                        ulong errorsCount = this.ErrorsCount;
                        this.ErrorsCount = errorsCount + 1UL;
                        this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                        {
                            Error = string.Concat(ResourceStore.LookupString(24133), ex.Message, ResourceStore.LookupString(24286))
                        }, refundCardPayInfo.CommandId);
                    }
                    catch (Exception ex)
                    {
                        IngenicoSyvenexBankProcessing._logger.Warn(ex, ResourceStore.LookupString(23803));
                        ulong errorsCount = this.ErrorsCount;
                        this.ErrorsCount = errorsCount + 1UL;
                        this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                        {
                            Error = ex.Message
                        }, refundCardPayInfo.CommandId);
                    }
                }, this.mCancel.Token);
            }
        }
    }
}
