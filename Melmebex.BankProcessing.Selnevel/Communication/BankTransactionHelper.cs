/*
 * Converts a Selnevel transaction record into the core BankTransactionInfo model, taking the error
 * text from an optional operation result rather than from the transaction itself.
 */
using Melmebex.Core.Models.Devices.BankProcessing;

namespace Melmebex.BankProcessing.Selnevel.Communication
{
    internal static class BankTransactionHelper
    {
        internal static BankTransactionInfo ToBankProcessingTransactionInfo(
            this BankTransaction transaction,
            string receipt = null,
            SelnevelResult result = null)
        {
            // With no transaction, the returned model carries only the result's message as Error,
            // or null when the result or its transaction is missing.
            if (transaction == null)
            {
                return new BankTransactionInfo
                {
                    Error = result?.Transaction?.Message
                };
            }

            // Slip comes from the receipt argument, not transaction.Receipt, and defaults to
            // empty. Error is empty only for a non-null result whose code is Success; otherwise it
            // is the result's transaction message, or null when no result was passed.
            var transactionInfo = new BankTransactionInfo
            {
                Slip = receipt ?? string.Empty,
                RRN = transaction.ReferenceNumber,
                DateTime = transaction.OperationTime ?? System.DateTime.Now,
                ResponseText = transaction.Message,
                ReceiptNumber = transaction.ReceiptNumber,
                TerminalNo = transaction.Terminal,
                Amount = transaction.Amount,
                MerchantCode = transaction.Merchant,
                AuthCode = transaction.AuthCode,
                ResponseCode = transaction.ResponseCode,
                CardNo = transaction.CardNumber,
                Cardholder = transaction.NameOnCard,                
                Error = result != null && result.ResultCode == Protocol.eOperationResult.Success
                    ? string.Empty
                    : result?.Transaction?.Message,
                CardValidThru = string.Empty
            };

            return transactionInfo;
        }
    }
}
