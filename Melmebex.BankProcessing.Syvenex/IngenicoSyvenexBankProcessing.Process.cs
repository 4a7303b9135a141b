/*
 * Reports terminal activity to subscribers and runs terminal work with the same error handling
 * throughout. Three raise helpers copy a handler to a local and invoke it only when someone is
 * subscribed. Log lines and operation results go to OperationChanged, while report results go to
 * ReconciliationFinish. The report method opens its own terminal connection, forwards terminal
 * messages as log events while the request runs, and returns the result. The Action overload runs
 * any terminal work inside the shared mSync lock. Both turn exceptions into an Error event and a
 * higher ErrorsCount instead of letting them escape.
 */
using NLog;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using System;
using System.IO;
using System.Linq;

namespace Melmebex.BankProcessing.Syvenex
{
    /// <summary>
    /// Устройство для реализации операций по работе с эквайринговыми терминалами для Ингенико (Арксу)
    /// </summary>
    public partial class IngenicoSyvenexBankProcessing
    {
        /// <summary>
        /// Возбуждение события лог-сообщения
        /// </summary>
        /// <param name="logEntry">Запись лога терминала</param>
        /// <param name="logMessage">Лог-сообщение</param>
        private void RaiseLogMessage(LogEntry logEntry, string logMessage)
        {
            IngenicoSyvenexBankProcessing._logger.Debug(string.Format("Попытка возбудить событие \"LogMessage\" с лог-сообщением {0}", (object)logEntry, (object)logMessage));
            // Copying the delegate to a local means a subscriber that unsubscribes on another
            // thread, between the null check and the call, cannot cause a NullReferenceException.
            EventHandler<BankProcessingEventArgs> operationCompleted = this.OperationChanged;
            if (operationCompleted == null)
                return;
            // Terminal messages go out as an OperationChanged event of type LogMessage, with the
            // text in ResponseText and no command id, so subscribers tell them apart from results
            // by the event type.
            operationCompleted((object)this, new BankProcessingEventArgs(eBankProcessingOperationEvents.LogMessage, new BankTransactionInfo()
            {
                ResponseText = logMessage
            }, null));
        }

        /// <summary>
        /// Возбуждение события "Изменение операции эквайринга"
        /// </summary>
        /// <param name="eventType">Тип события изменения операции эквайринга</param>
        /// <param name="operationInfo">Информация по операции эквайринга</param>
        /// <param name="commandId">GUID ID команды</param>
        private void RaiseOperationChanged(
          eBankProcessingOperationEvents eventType,
          BankTransactionInfo operationInfo = null,
          Guid? commandId = null)
        {
            // The command id is appended in parentheses only when present; otherwise an empty
            // string is appended.
            IngenicoSyvenexBankProcessing._logger.Debug(string.Format("Попытка возбудить событие \"OperationChanged\" с типом {0}{1}{2}", (object)eventType, (object)operationInfo, (object)(commandId.HasValue ? (object)string.Format("({0})", (object)commandId.Value) : (object)"")));
            EventHandler<BankProcessingEventArgs> operationCompleted = this.OperationChanged;
            if (operationCompleted == null)
                return;
            operationCompleted((object)this, new BankProcessingEventArgs(eventType, operationInfo, commandId));
        }

        /// <summary>
        /// Возбуждение события "Завершение сверки итогов"
        /// </summary>
        /// <param name="operationInfo">Информация по операции эквайринга</param>
        /// <param name="eventType">Тип события изменения операции эквайринга</param>
        /// <param name="commandId">GUID ID команды</param>
        private void RaiseOperationChanged(
          BankTransactionInfo operationInfo,
          eBankProcessingOperationEvents eventType,
          Guid? commandId = null)
        {
            IngenicoSyvenexBankProcessing._logger.Debug(string.Format("Попытка возбудить событие \"OperationChanged\" с информацией по операции эквайринга {0}{1}", (object)operationInfo, (object)(commandId.HasValue ? (object)string.Format("({0})", (object)commandId.Value) : (object)"")));
            // This overload differs from the one above only in parameter order. With eventType
            // first it raises OperationChanged; with operationInfo first it raises
            // ReconciliationFinish, so swapping the arguments changes which event fires.
            EventHandler<BankProcessingEventArgs> reconciliationFinish = this.ReconciliationFinish;
            if (reconciliationFinish == null)
                return;
            reconciliationFinish((object)this, new BankProcessingEventArgs(eventType, operationInfo, commandId));
        }

        /// <summary>
        /// Выполнить генерацию эквайринг-отчета
        /// </summary>
        /// <param name="type"><see cref="eAcquiringReportType" /></param>
        /// <param name="commandId">GUID ID команды</param>
        /// <returns>Информация об эквайринг-операции</returns>
        private BankTransactionInfo RaiseAcquiringReport(
          eAcquiringReportType type = eAcquiringReportType.Short,
          Guid? commandId = null)
        {
            try
            {
                BankTransactionInfo operationInfo;
                // Each report opens a new connection that the using block disposes, built from the
                // port and baud loaded by ParseLogMessages and the file path resolved in Init.
                // This method takes no lock itself; AcquiringReport holds mSync around the call.
                using (BankTerminalConnection syvenex2Wrapper = new BankTerminalConnection(this.mCOMPort, this.mBaudValue, this.mСonnectionFilePath, this.mUsbConfigs, this.mAutodetect, this.Settings.ReconciliationType))
                {
                    // Terminal messages are forwarded as LogMessage events only while the request
                    // runs. The handler is removed below once the result is in; delegate equality
                    // compares target and method, so the new delegate matches.
                    syvenex2Wrapper.MessageReceived += new MessageHandler(this.RaiseLogMessage);
                    DeviceError opResult = syvenex2Wrapper.RequestReport(type);
                    IngenicoSyvenexBankProcessing._logger.Info(string.Format("Результат выполнения операции эквайринг-отчета: {0}", (object)opResult));
                    if (!string.IsNullOrEmpty(syvenex2Wrapper.LastResponse))
                    {
                        IngenicoSyvenexBankProcessing._logger.Debug("Чек операции эквайринг-отчета: {0}", (object)syvenex2Wrapper.LastResponse);
                    }

                    syvenex2Wrapper.MessageReceived -= new MessageHandler(this.RaiseLogMessage);
                    // Recording the time of this exchange postpones the next ping in DoCheck by
                    // the full forced-check interval.
                    this.mLastCheckDateTime = DateTime.Now;
                    // Falls back to the current time when the expression yields null, for example
                    // when there is no current transaction.
                    DateTime result = syvenex2Wrapper.CurrentTransaction?.TransactionDate ?? DateTime.Now;
                    // A zero code means success, so Error stays empty; any other code carries the
                    // terminal's message.
                    operationInfo = new BankTransactionInfo()
                    {
                        Slip = syvenex2Wrapper.LastResponse,
                        RRN = syvenex2Wrapper.CurrentTransaction?.Rrn,
                        ResponseText = syvenex2Wrapper.CurrentTransaction?.ResponseText,
                        DateTime = result,
                        Error = (opResult.Code == 0 ? string.Empty : opResult.Message)
                    };
                    // Both outcomes go through the operationInfo-first overload and therefore
                    // raise ReconciliationFinish, not OperationChanged.
                    if (opResult.Code != 0)
                    {
                        this.RaiseOperationChanged(operationInfo, eBankProcessingOperationEvents.Error, commandId);
                    }
                    else
                        this.RaiseOperationChanged(operationInfo, eBankProcessingOperationEvents.Success, commandId);
                    return operationInfo;
                }
            }
            catch (IOException ex)
            {
                // I/O failures, such as an unavailable port, are logged, counted in ErrorsCount
                // and reported through OperationChanged, with the exception text placed between
                // two resource strings. The method then returns null.
                IngenicoSyvenexBankProcessing._logger.Warn((Exception)ex, "Ошибка при выполнении операции");
                ulong errorsCount = this.ErrorsCount;
                this.ErrorsCount = errorsCount + 1UL;
                this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                {
                    Error = string.Concat(ResourceStore.LookupString(16444), ex.Message, ResourceStore.LookupString(16689))
                }, commandId);
            }
            catch (Exception ex)
            {
                // Any other exception is handled the same way, using the bare message. These
                // errors go to OperationChanged, unlike the results above, which go to
                // ReconciliationFinish.
                IngenicoSyvenexBankProcessing._logger.Warn(ex, "Ошибка при выполнении операции");
                ulong errorsCount = this.ErrorsCount;
                this.ErrorsCount = errorsCount + 1UL;
                this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                {
                    Error = ex.Message
                }, commandId);
            }
            // Null means the report failed with an exception. A terminal-side error still returns
            // an object with Error set.
            return null;
        }

        /// <summary>
        /// Выполнение действия с терминалом под блокировкой с обработкой ошибок
        /// </summary>
        /// <param name="action">Действие с терминалом</param>
        /// <param name="commandId">GUID ID команды</param>
        private void RaiseAcquiringReport(Action action, Guid? commandId = null)
        {
            try
            {
                // mSync serialises all terminal access, so this action waits for any running Ping,
                // report or other operation to finish before opening its own connection.
                lock (this.mSync)
                {
                    action.Invoke();
                }
            }
            catch (IOException ex)
            {
                // Exceptions from the action are logged, counted and turned into an Error event
                // tagged with commandId. Nothing propagates to the task that runs this method.
                IngenicoSyvenexBankProcessing._logger.Warn((Exception)ex, "Ошибка при выполнении операции");
                ulong errorsCount = this.ErrorsCount;
                this.ErrorsCount = errorsCount + 1UL;
                this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                {
                    Error = string.Concat(ResourceStore.LookupString(30306), ex.Message, ResourceStore.LookupString(30453))
                }, commandId);
            }
            catch (Exception ex)
            {
                IngenicoSyvenexBankProcessing._logger.Warn(ex, "Ошибка при выполнении операции");
                ulong errorsCount = this.ErrorsCount;
                this.ErrorsCount = errorsCount + 1UL;
                this.RaiseOperationChanged(eBankProcessingOperationEvents.Error, new BankTransactionInfo()
                {
                    Error = ex.Message
                }, commandId);
            }
        }
    }
}
