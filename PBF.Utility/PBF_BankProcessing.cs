/*
 * Runs one bank-terminal operation per call through POSConnectorLib and writes its outcome to a
 * JSON file. Each public command stores the command type and terminal id in fields, then calls
 * Exchange. Exchange builds an SAPacket request, opens a POSConnector session, sends the request
 * and passes the reply to ParseResult, which maps it onto a Result. SaveResultToJson then
 * overwrites the result file. The terminalId and currentCommand fields are shared state: Exchange
 * may run a Ping first to learn the terminal id from its reply, and every Result is stamped with
 * currentCommand. A lock lets only one connector session run at a time.
 */
using NLog;
using POSConnectorLib;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.BankProcessing;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Melmebex.BankProcessing.PBFUtility
{
    internal class PBF_BankProcessing
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Passed as the timeout argument of each POSConnector.Exchange call.
        /// </summary>
        private static readonly int EXCHANGE_TIMEOUT = 180000;
        /// <summary>
        /// Currency code placed in every Pay, Cancel and Refund request.
        /// </summary>
        private static readonly string CURRENT_CURRENCY = "643";
        /// <summary>
        /// Sent in requests only when non-empty. Each command sets it from its argument, and
        /// ParseResult replaces it with the TerminalID of any reply that has one.
        /// </summary>
        private string terminalId;

        private const string RESULT_FILE_NAME = "PBF_Result.json";
        /// <summary>
        /// Resolved against the working directory when the object is created, so the file is
        /// written where the process started unless the directory changes before construction.
        /// </summary>
        private string resultFilePath = Path.GetFullPath(RESULT_FILE_NAME);
        /// <summary>
        /// Stamped onto every Result built in Exchange and ParseResult. Each public method sets it
        /// before calling Exchange.
        /// </summary>
        private eCommandType currentCommand;
        private object lockObject = new object();

        /// <summary>
        /// Does not set terminalId, so the request carries whatever id an earlier call left, or
        /// none. Exchange also calls this to obtain a terminal id, and the file it writes is then
        /// overwritten by the following command.
        /// </summary>
        public void Ping()
        {
            logger.Trace("Ping");
            currentCommand = eCommandType.Ping;
            var transactionResult = Exchange(eOperationCode.Ping);
            logger.Debug($"Ping {(transactionResult.IsSuccess ? "success" : "failed")}");
            SaveResultToJson(transactionResult);
        }

        /// <summary>
        /// The amount is sent as its integer text, so 12345 becomes "12345"; ParseResult divides
        /// the reply's amount by 100.
        /// </summary>
        public void Sale(string terminalId, int amount)
        {
            logger.Debug($"Sale with amount {amount}");
            this.terminalId = terminalId;
            currentCommand = eCommandType.Pay;
            var transactionResult = Exchange(eOperationCode.Pay, amount);
            logger.Debug($"Sale {(transactionResult.IsSuccess ? "success" : "failed")}");
            SaveResultToJson(transactionResult);
        }

        /// <summary>
        /// originalSum reaches the request as AdditionalAmount only when it exceeds amount.
        /// Cancelling 500 of an original 1000 sends both values, while the default 0 or an equal
        /// sum sends the amount alone.
        /// </summary>
        public void Cancel(string terminalId, int amount, string rrn, string authCode, int receiptNumber, int originalSum = 0)
        {
            logger.Debug($"Cancel with amount {amount}, rrn {rrn}, authCode {authCode}, receiptNumber {receiptNumber}");
            this.terminalId = terminalId;
            currentCommand = eCommandType.Cancel;
            var transactionResult = Exchange(eOperationCode.CancelOperation, amount: amount, authCode: authCode, rrn: rrn, additionalAmount: originalSum,
                receiptNumber: receiptNumber);
            logger.Debug($"Cancel {(transactionResult.IsSuccess ? "success" : "failed")}");
            SaveResultToJson(transactionResult);
        }

        /// <summary>
        /// Sends rrn, authCode and receiptNumber the same way as Cancel, but never an additional
        /// amount.
        /// </summary>
        public void Refund(string terminalId, int amount, string rrn, string authCode, int receiptNumber)
        {
            logger.Debug($"Refund with amount {amount}, rrn {rrn}, authCode {authCode}, receiptNumber {receiptNumber}");
            this.terminalId = terminalId;
            currentCommand = eCommandType.Refunds;
            var transactionResult = Exchange(eOperationCode.Refunds, amount: amount, authCode: authCode, rrn: rrn,
                receiptNumber: receiptNumber);
            logger.Debug($"Refund {(transactionResult.IsSuccess ? "success" : "failed")}");

            SaveResultToJson(transactionResult);
        }

        public void AcquiringReport(string terminalId, eAcquiringReportType type = eAcquiringReportType.Reconciliation)
        {
            logger.Debug($"AcquiringReport type '{type}'");
            this.terminalId = terminalId;
            // Stays null for reconciliation; only the UserCommand branch of Exchange copies it
            // into CommandMode2.
            int? mode = null;
            eOperationCode operation;
            switch (type)
            {
                case eAcquiringReportType.ShortReport:
                    currentCommand = eCommandType.ShortReport;
                    operation = eOperationCode.UserCommand;
                    mode = (int)eUserCommands.ShortReport;
                    break;
                case eAcquiringReportType.FullReport:
                    currentCommand = eCommandType.FullReport;
                    operation = eOperationCode.UserCommand;
                    mode = (int)eUserCommands.FullReport;
                    break;
                // Any type other than the two reports, including the default Reconciliation, uses
                // the reconciliation operation with no mode.
                default:
                    currentCommand = eCommandType.Reconciliation;
                    operation = eOperationCode.ResultReconciliation;
                    break;
            }
            var transactionResult = Exchange(operation, commandMode2: mode);
            logger.Debug($"Acquiring report {(transactionResult.IsSuccess ? "success" : "failed")}");
            SaveResultToJson(transactionResult);
        }

        /// <summary>
        /// Setup failures, exchange errors and exceptions become an AcquiringResultFailed Result
        /// instead of propagating. FreeResources runs in the finally block whenever a connector was
        /// created.
        /// </summary>
        private Result Exchange(eOperationCode operation, int amount = 0, string authCode = null, string rrn = null,
            int additionalAmount = 0, int? commandMode2 = null, int? receiptNumber = null)
        {
            // With no terminal id, a Ping runs first so that ParseResult can take the TerminalID
            // from its reply. Ping's own call skips this branch, so the call does not loop.
            if (operation != eOperationCode.Ping && string.IsNullOrEmpty(terminalId))
            {
                // Ping overwrites currentCommand, so the value is saved and restored to keep the
                // real command on the final Result.
                var command = currentCommand;
                Ping();
                currentCommand = command;
                // Waits one second between the ping session and the real exchange.
                Thread.Sleep(1000);
            }

            // The pre-ping above runs before this lock is taken, and its own Exchange call takes
            // and releases the lock.
            lock (lockObject)
            {
                var req = new SAPacket();
                req.OperationCode = (int)operation;
                if (!string.IsNullOrEmpty(terminalId))
                {
                    req.TerminalID = terminalId;
                }

                switch (operation)
                {
                    case eOperationCode.Pay:
                        req.Amount = amount.ToString();
                        req.CurrencyCode = CURRENT_CURRENCY;
                        break;
                    case eOperationCode.CancelOperation:
                    case eOperationCode.Refunds:
                        req.Amount = amount.ToString();
                        req.CurrencyCode = CURRENT_CURRENCY;
                        req.AuthorizationCode = authCode;
                        req.ReferenceNumber = rrn;
                        // Always true when called from Cancel or Refund, since both pass an int; a
                        // receipt number of 0 is still sent.
                        if (receiptNumber != null)
                        {
                            req.TrxID = receiptNumber.Value;
                        }
                        
                        // Only cancellations can send AdditionalAmount; see Cancel for how the
                        // amounts decide this.
                        if (operation == eOperationCode.CancelOperation && amount < additionalAmount)
                        {
                            req.AdditionalAmount = additionalAmount.ToString();
                        }
                        break;
                    case eOperationCode.UserCommand:
                        if(commandMode2 != null)
                        {
                            req.CommandMode2 = commandMode2.Value;
                        }
                        break;
                }

                POSConnectorInterface poscon = null;
                try
                {
                    var internalPacket = new SAPacketInternal(req);
                    logger.Debug($"Exchange with {internalPacket.ToJson(false, false, false, true)}");
                    poscon = new POSConnector();
                    // A non-zero InitResources code ends the exchange with a failed Result, and
                    // the finally block still frees resources.
                    var errorCode2 = poscon.InitResources();
                    if(errorCode2 != 0)
                    {
                        logger.Warn($"Exchange: InitResources error: {errorCode2} - {poscon.ErrorDescription}");
                        // The fixed hint from GetErrorAdditionalInfo, when there is one, is used
                        // instead of the connector's own description.
                        var errorAdditionalInfo2 = GetErrorAdditionalInfo(errorCode2);
                        return new Result(currentCommand,
                                eBankProcessingOperationEvents.AcquiringResultFailed,
                                new BankTransactionInfo { Error = $"Ошибка {errorCode2}: {(string.IsNullOrEmpty(errorAdditionalInfo2) ? poscon.ErrorDescription : errorAdditionalInfo2)}" });
                    }
                    
                    var res = new SAPacket();
                    // req and res are passed by ref, so the connector may replace either object;
                    // res is the reply used from here on.
                    var errorCode = poscon.Exchange(ref req, ref res, EXCHANGE_TIMEOUT);
                    // Built only to log the reply.
                    var resInternalPacket = new SAPacketInternal(res);
                    if (res != null)
                    {
                        logger.Debug($"Exchange with {(eOperationCode)req.OperationCode} result:\n{resInternalPacket.ToJson(false, false, false, true)}");
                    }

                    // A non-zero exchange code gives a failed Result even if res holds data; only
                    // code 0 reaches ParseResult.
                    if (errorCode != 0)
                    {
                        logger.Warn($"An error occurred while Exchange operation {(eOperationCode)res.OperationCode}: {errorCode} - {poscon.ErrorDescription}, response status - {(eStatusCodes)res.Status}");
                        var errorAdditionalInfo = GetErrorAdditionalInfo(errorCode);
                        return new Result(currentCommand,
                                eBankProcessingOperationEvents.AcquiringResultFailed,
                                new BankTransactionInfo { Error = $"Ошибка {errorCode}: {(string.IsNullOrEmpty(errorAdditionalInfo) ? poscon.ErrorDescription : errorAdditionalInfo)}" });
                    }

                    return ParseResult(res);
                }
                catch (Exception ex)
                {
                    // Any exception, including one from logging or parsing, becomes a failed
                    // Result whose error is the exception message.
                    logger.Warn(ex, $"An error occurred while Exchange operation {(eOperationCode)req.OperationCode}");
                    return new Result(currentCommand,
                                eBankProcessingOperationEvents.AcquiringResultFailed,
                                new BankTransactionInfo { Error = ex.Message ?? "" });
                }
                finally
                {
                    if (poscon != null)
                    {
                        poscon.FreeResources();
                    }
                }
            }
        }

        /// <summary>
        /// Maps a reply to a Result by operation code and status, and fills BankTransactionInfo
        /// from the reply fields.
        /// </summary>
        private Result ParseResult(SAPacket response)
        {
            if (response == null)
            {
                return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultFailed,
                        new BankTransactionInfo { Error = "Нет ответа от устройства" });
            }

            var operation = (eOperationCode)response.OperationCode;
            var status = (eStatusCodes)response.Status;
            // Keeps the previous id when the reply has none. This is how the pre-ping in Exchange
            // supplies the id to the next request.
            terminalId = response.TerminalID ?? terminalId;
            var slip = response.ReceiptData;
            if (!string.IsNullOrEmpty(slip))
            {
                // The receipt text is cut down in stages. For example, "AA0xDF^^BODY~0xDA^^ZZ"
                // first becomes "BODY" because the start marker comes before the end marker.
                var startPos = slip.IndexOf("0xDF^^");
                var endPos = slip.IndexOf("~0xDA^^");
                if (startPos >= 0 && endPos > 0 && startPos < endPos)
                {
                    slip = slip.Substring(startPos + "0xDF^^".Length, endPos - startPos - "0xDF^^".Length);
                }

                // Removes any markers still present, such as when only one of the pair was found,
                // along with the &#13; entity and leading or trailing CR/LF.
                slip = slip.Replace("0xDF^^", "")
                        .Replace("~0xDA^^", "")
                        .Replace("~0xDE^^", "")
                        .Replace("&#13;", "")
                        .Trim('\r', '\n');
                // Drops everything from "~0x4F" onward, then trailing whitespace. A marker at
                // position 0 is left in place because the test is > 0.
                var endPos2 = slip.IndexOf("~0x4F");
                if (endPos2 > 0)
                {
                    slip = slip.Substring(0, slip.Length - (slip.Length - endPos2))?.TrimEnd();
                }
            }

            // The amount text is divided by 100, so "12345" gives 123.45, and an empty amount
            // gives 0. Only Pay replies take their date from the reply, preferring
            // TerminalDateTime over DateTimeHost, both in yyyyMMddHHmmss form. Other operations,
            // and Pay replies with neither date, use the local time.
            var transactionInfo = new BankTransactionInfo
            {
                Amount = string.IsNullOrEmpty(response.Amount) ? 0 : Convert.ToDecimal(response.Amount) / 100,
                AuthCode = response.AuthorizationCode,
                CardNo = response.PAN,
                CardValidThru = response.CardExpiryDate,
                DateTime = operation == eOperationCode.Pay
                        ? (!string.IsNullOrEmpty(response.TerminalDateTime) ? DateTime.ParseExact(response.TerminalDateTime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                                : (!string.IsNullOrEmpty(response.DateTimeHost) ? DateTime.ParseExact(response.DateTimeHost, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                                : DateTime.Now))
                        : DateTime.Now,
                Slip = slip,
                ResponseCode = response.ResponseCodeHost,
                TerminalNo = response.TerminalID,
                ResponseText = response.TextResponse,
                MerchantCode = response.MerchantID,
                ReceiptNumber = response.TrxID,
                RRN = response.ReferenceNumber,
            };
            switch (operation)
            {
                case eOperationCode.ResultReconciliation:
                    // Reconciliation counts as success on status Success or, failing that, on host
                    // response code "00".
                    var evnt = status == eStatusCodes.Success ? eBankProcessingOperationEvents.AcquiringResultSuccess
                                : (response.ResponseCodeHost?.ToUpper() == "00" ? eBankProcessingOperationEvents.AcquiringResultSuccess : eBankProcessingOperationEvents.AcquiringResultFailed);
                    return new Result(currentCommand, evnt, transactionInfo);
                case eOperationCode.UserCommand:
                    // Only the two report modes are mapped here; any other CommandMode2 falls
                    // through to the failed Result at the end.
                    if (response.CommandMode2 == (int)eUserCommands.FullReport
                            || response.CommandMode2 == (int)eUserCommands.ShortReport)
                    {
                        var evnt2 = status == eStatusCodes.Success ? eBankProcessingOperationEvents.AcquiringResultSuccess
                                : (response.ResponseCodeHost?.ToUpper() == "00" ? eBankProcessingOperationEvents.AcquiringResultSuccess : eBankProcessingOperationEvents.AcquiringResultFailed);
                        return new Result(currentCommand, evnt2, transactionInfo);
                    }
                    break;
                case eOperationCode.Pay:
                    // A successful Pay is reported as AcquiringResultOk, while Cancel and Refund
                    // use AcquiringResultSuccess.
                    if (status == eStatusCodes.Success || status == eStatusCodes.DoneWithOffline)
                    {
                        return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultOk, transactionInfo);
                    }
                    else if (!Enum.IsDefined(typeof(eStatusCodes), response.Status) && (response.TextResponse?.ToUpper() == "ОДОБРЕНО"
                            || response.ResponseCodeHost?.ToUpper() == "00"))
                    {
                        return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultOk, transactionInfo);
                    }
                    else
                    {
                        // On failure, the terminal's text response becomes the error message.
                        transactionInfo.Error = response.TextResponse;
                        return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultFailed,
                            transactionInfo);
                    }
                case eOperationCode.Ping:
                    // Any parsed Ping reply counts as success, whatever its status.
                    return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultSuccess, transactionInfo);
                case eOperationCode.CancelOperation:
                case eOperationCode.Refunds:
                    if (status == eStatusCodes.Success || status == eStatusCodes.DoneWithOffline)
                    {
                        return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultSuccess, transactionInfo);
                    }
                    else if (!Enum.IsDefined(typeof(eStatusCodes), response.Status) && (response.TextResponse?.ToUpper() == "ОДОБРЕНО"
                            || response.ResponseCodeHost?.ToUpper() == "00"))
                    {
                        return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultSuccess, transactionInfo);
                    }
                    else
                    {
                        transactionInfo.Error = response.TextResponse;
                        return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultFailed,
                            transactionInfo);
                    }
            }
            // Reached for UserCommand modes other than the two reports and for operation codes
            // with no case above.
            transactionInfo.Error = response.TextResponse;
            return new Result(currentCommand, eBankProcessingOperationEvents.AcquiringResultFailed, transactionInfo);
        }

        /// <summary>
        /// Only ErrorConnect has a fixed instruction text. Every other code returns an empty
        /// string, so callers fall back to the connector's ErrorDescription.
        /// </summary>
        private string GetErrorAdditionalInfo(int errorCode)
        {
            var additionalInfo = string.Empty;

            switch (errorCode)
            {
                case (int)eErrorCodes.ErrorConnect:
                    return "Нет связи с терминалом эквайринга. Выключите питание у терминала (чтобы погас экран) → Включите (дождитесь полной загрузки) → Повторите операцию. Если ошибка останется, обратитесь в банк";
            }

            return additionalInfo;
        }

        /// <summary>
        /// Overwrites the result file with the serialized Result; IsSuccess is left out because of
        /// its JsonIgnore. A write failure is logged and rethrown to the calling command.
        /// </summary>
        private void SaveResultToJson(Result result)
        {
            try
            {
                var text = result.ToJson(false, false, false, true);
                File.WriteAllText(resultFilePath, text);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed while save result to JSON");
                throw;
            }
        }
    }
}
