using System;
using Melmebex.Core.Enums.Devices.BankProcessing;

namespace Melmebex.Core.Models.Devices.BankProcessing
{
    /// <summary>
    /// Аргументы события операции банковского терминала
    /// </summary>
    public class BankProcessingEventArgs : EventArgs
    {
        public BankProcessingEventArgs(eBankProcessingOperationEvents operationEvent, BankTransactionInfo transactionInfo = null, Guid? commandId = null)
        {
            OperationEvent = operationEvent;
            TransactionInfo = transactionInfo;
            CommandId = commandId;
        }

        public eBankProcessingOperationEvents OperationEvent { get; }
        public BankTransactionInfo TransactionInfo { get; }

        /// <summary>
        /// Идентификатор удалённой команды (null, если операция запущена не командой)
        /// </summary>
        public Guid? CommandId { get; }
    }
}
