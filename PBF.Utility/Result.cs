/*
 * Holds the outcome of one bank operation: the command that started it, the event reported and the
 * transaction details. It is the object serialized into the result file.
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.BankProcessing;

namespace Melmebex.BankProcessing.PBFUtility
{
    internal class Result
    {
        public Result()
        {

        }

        public Result(eCommandType command, eBankProcessingOperationEvents e)
        {
            Event = e;
            Operation = command;
        }

        public Result(eCommandType command, eBankProcessingOperationEvents e, BankTransactionInfo bankTransaction)
        {
            Event = e;
            TransactionInfo = bankTransaction;
            Operation = command;
        }

        public eCommandType Operation { get; set; }

        public eBankProcessingOperationEvents Event { get; set; }

        public BankTransactionInfo TransactionInfo { get; set; }

        /// <summary>
        /// Left out of the JSON. True only for a success or ok event whose transaction info is
        /// absent or itself reports Success.
        /// </summary>
        [JsonIgnore]
        public bool IsSuccess => (Event == eBankProcessingOperationEvents.AcquiringResultSuccess || Event == eBankProcessingOperationEvents.AcquiringResultOk) &&
                (TransactionInfo == null || TransactionInfo.Success);
    }
}
