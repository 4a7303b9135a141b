/*
 * Sends documents to the fiscal register: a non-fiscal printout of text and barcode fields, and a
 * fiscal receipt with positions and payments. Both public methods hold syncLock for the whole
 * call. When Settings.ReleaseConnection is set, each method connects first and calls
 * connection.CanRead in a finally block. Each then reads device status before opening a document
 * on the device. Commands go either through ExecuteCommand, which returns a result object, or
 * straight through connection.Process, whose frames are checked with ValidateResult or IsSuccess.
 * Receipt results are stored in receiptsCache, the same cache that is searched when a receipt is
 * retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melmebex.Core.Enums.Devices;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using NLog;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices;

namespace Melmebex.FiscalRegister.VikiPrint
{
    /// <summary>
    /// Работа с ФР в автоматическом режиме
    /// </summary>
    public partial class VikiPrintFiscalRegister : Core.Models.Devices.GenericDevice<Core.Devices.Interfaces.IFiscalRegister>,
                                                   Core.Devices.Interfaces.IFiscalRegister
    {

        /// <summary>
        /// Prints the fields in order inside one non-fiscal document. It opens the document, prints
        /// each field, then closes it. Any failure returns a result whose Error is set, and the
        /// document is not closed on that path.
        /// </summary>
        public BaseFiscalRegisterResult PrintNonFiscal(List<PrintInfo> printInfo)
        {
            logger.Debug("PrintNonFiscal " + Core.Helpers.Extensions.ToJson(printInfo));
            // Holding syncLock for the whole call keeps other calls on this instance that take the
            // same lock from sending commands between the open and the close of this document.
            lock (syncLock)
            {
                try
                {
                    if (printInfo == null || printInfo.Count == 0)
                    {
                        return new BaseFiscalRegisterResult {Error = "Пустой документ."};
                    }

                    // A field with neither a barcode type nor content counts as empty, so one such
                    // field rejects the whole list before anything is sent to the device.
                    if (printInfo.Any(p => p.BarcodeType == null && String.IsNullOrEmpty(p.Content)))
                    {
                        return new FiscalRegisterDocumentResult {Error = "Пустой документ."};
                    }


                    if (Settings.ReleaseConnection)
                    {
                        string error;
                        if (!TryConnect(out error))
                        {
                            return new BaseFiscalRegisterResult { Error = error };
                        }
                    }
                    var result = new BaseFiscalRegisterResult { Error = "Не был инициализирован" };

                    string openDocumentError;
                    // The status read happens after the optional connect, because it needs a live
                    // connection.
                    if (!TryReadStatus(out openDocumentError))
                    {
                        return new BaseFiscalRegisterResult { Error = openDocumentError };
                    }

                    FiscalMessage response;
                    // A line item command with the NonFiscal flag and no cashier or tax data opens
                    // the non-fiscal document that the loop below prints into.
                    result = ExecuteCommand(new LineItemCommand(AttributeFlags.NonFiscal, null, null, null, null), out response);
                    if (!result.Success)
                    {
                        return new BaseFiscalRegisterResult { Error = "Ошибка открытия документа" };
                    }

                    for (int i = 0; i < printInfo.Count; i++)
                    {
                        var field = printInfo[i];
                        // For any index from 1 up, the check `i <= Count - 1` always holds, so the
                        // delay applies before every field except the first. The sleep lasts
                        // DelayBetweenPrint × 10 milliseconds, so a value of 50 gives 500 ms.
                        if (field.DelayBetweenPrint > 0 && i >= 1 && i <= printInfo.Count - 1)
                        {
                            logger.Info(string.Format("Задержка перед печатью {0}мс", field.DelayBetweenPrint));
                            Thread.Sleep((int) field.DelayBetweenPrint*10);
                        }


                        // A field whose PrintType is Barcode needs a BarcodeType. Other fields are
                        // printed as text, even if a BarcodeType is set on them.
                        if (field.PrintType == Core.Enums.Devices.FiscalRegister.ePrintType.Barcode)
                        {
                            if (field.BarcodeType == null)
                            {
                                return new BaseFiscalRegisterResult
                                {
                                    Error = "Для штриход-кода \"" + field.Content + "\" не выбран тип."
                                };
                            }
                            var barcodeType = field.BarcodeType.Value.ToResultCode();
                            if (barcodeType == ResultCode.Undefined)
                                return new BaseFiscalRegisterResult
                                    {Error = "Чтобы печатать штрих-код, нужно указать тип."};
                            else
                            {
                                // The mode and height default to 7 and 29. QR codes use 21 and 28.
                                // PDF417 changes only the mode, to 1, and EAN-13 changes only the
                                // mode, to 9. Any other type keeps both defaults.
                                var mode = 7;
                                var height = 29;
                                if (barcodeType == ResultCode.QrCode)
                                {
                                    mode = 21;
                                    height = 28;
                                }
                                else if (barcodeType == ResultCode.Pdf417)
                                {
                                    mode = 1;
                                }
                                else if (barcodeType == ResultCode.Ean13)
                                {
                                    mode = 9;
                                }
                                // The barcode line goes straight through connection.Process, so
                                // its frame is checked here with ValidateResult. openDocumentError
                                // is reused to carry that error text into the message.
                                var cmdResult = connection.Process(new PrintLineCommand(field.Content,
                                                                                        (int) barcodeType, mode, height, 0), false, false, 6);

                                if (!ValidateResult(cmdResult, ref openDocumentError))
                                {
                                    return new BaseFiscalRegisterResult
                                    {
                                        Error = "Не удалось напечатать " + field.Content + ". " + openDocumentError
                                    };
                                }
                            }
                        }
                        else
                        {
                            // The text path does not check the outcome of PrintText, so only
                            // barcode failures stop the loop.
                            PrintText(field.Content, field.Align, field.WrapType, field.Font, false);
                        }

                        // The cut is sent after the field is printed. Its response is not checked,
                        // so a failed cut does not stop the loop.
                        if (field.Cut)
                            connection.Process(new PrintCommand(eCommandType.CUT_PAPER, new byte[0]), false, false, 6);
                    }
                    // Closing the document produces the returned result. FillResult is applied to
                    // that result before it is returned.
                    result = ExecuteCommand(new PrintCommand(eCommandType.CLOSE_DOCUMENT, new byte[0]), out response);
                    FillResult(result, false);
                    return result;
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Ошибка при печати внеоперационного документа");
                    // Any exception becomes an error result instead of propagating, so callers
                    // only see Error text.
                    return new BaseFiscalRegisterResult {Error = "Ошибка: " + e.Message};
                }
                finally
                {
                    // This runs on every exit path, including early returns and exceptions, while
                    // syncLock is still held.
                    if (Settings.ReleaseConnection && connection != null)
                        connection.CanRead();
                }
            }
        }


        /// <summary>
        /// Registers a receipt and always returns a list. The first element is this receipt's
        /// SaleResult, and every error is written into its Error field. Extra elements appear only
        /// when a retry finds documents already on the device.
        /// </summary>
        public List<SaleResult> RegisterCheck(RegisterCheckInfo info)
        {
            logger.Debug(string.Format("RegisterCheck {0}",info));
            lock (syncLock)
            {
                var document = new SaleResult
                    {
                        CommandId = info.Id,
                    };
                // The list is created before the try block, so early returns and the catch block
                // all return the same list with the error set on document.
                List<SaleResult> result = new List<SaleResult>
                    {
                        document
                    };
                try
                {
                    if (Settings.ReleaseConnection)
                    {
                        string error;
                        if (!TryConnect(out error))
                        {
                            document.Error = error;
                            return result;
                        }
                    }

                    // ValidateCheckInfo receives document by ref and fills in its error. A false
                    // result returns before any device status is read.
                    if (!info.ValidateCheckInfo(ref document))
                        return result;



                    string message;
                    if (!TryReadStatus(out message))
                    {
                        document.Error = message;
                        return result;
                    }


                    // When the device reports taxation types, the requested type must be one of
                    // the flags reported. When it reports none (null), the check is skipped.
                    if (GetTaxationType() != null)
                    {
                        if (!GetTaxationType().Value.HasFlag(info.TaxationType))
                        {
                            document.Error = "Выбранный режим налогообложения отсутствует.";
                            return result;
                        }
                    }
                    if (info.RetryForCommands!= null && info.RetryForCommands.Any())
                    {
                        // ReadDocumentsFromFN is given the retry identifiers, receiptsCache and
                        // FetchSaleResult. Any documents it returns are added after document, so
                        // the count check below detects a retry that already reached the device.
                        var docs = Melmebex.Core.Helpers.Helpers.ReadDocumentsFromFN(info.RetryForCommands, receiptsCache, FetchSaleResult);
                        result.AddRange(docs);

                    }
                    // If earlier documents were found, no new receipt is opened. The first element
                    // is marked ForcedSuccess and carries the explanatory text, and the found
                    // documents follow it in the list.
                    if (result.Count > 1)
                    {
                        document.ForcedSuccess = true;
                        document.Error = "Документ с таким гуидом уже существует на ККТ! " +
                                         "Ответ сервера ККТ будет взять из фискального накопителя. ФИЩДЫЧЬ.";
                        return result;
                    }

                    // A true result means the time check found a problem, with its text in
                    // message. The check receives GetDeviceDateTime, TrySetDateTime and the
                    // optional CheckTimeDifference setting.
                    if (Core.Helpers.Helpers.HasDatetimeDifference(GetDeviceDateTime,
                                                                   TrySetDateTime,
                                                                   info.Settings?.CheckTimeDifference, out message))
                    {
                        document.Error = message;
                        return result;
                    }
                    // The order matters here. The shift is checked and closed if needed, then the
                    // date and time are synced, and only then is a receipt opened.
                    if (!TryCloseShift(info.CashierName, info.CashierInn, info.Print, out message))
                    {
                        document.Error = message;
                        return result;
                    }


                    if (!TrySyncDateTime(info.CashierName, info.CashierInn, info.Print, info.Settings?.CheckTimeDifference, ref message))
                    {
                        document.Error = message;
                        return result;
                    }

                    FillResult(document, false);
                    // lastResult is read after FillResult(document), and its FFD version picks
                    // between the 1.2 command variants used in the position loop.
                    bool isFfd12 = (int) lastResult.FfdVersionValue >= eFfdMode.Ffd120;

                    FiscalMessage response;
                    // A correction receipt on a device with an FFD version below 1.05 is printed
                    // in one CheckPrintCommand. The fiscal data is then read back from the device
                    // rather than from a close response.
                    if (info.IsCorrectionReceipt && (int) lastResult.FfdVersionValue < eFfdMode.Ffd105)
                    {
                        var correctionResult = ExecuteCommand(new CheckPrintCommand(info, ToTaxMode(info.TaxationType)), out response);
                        if (!correctionResult.Success)
                        {
                            document.Error = correctionResult.Error;
                            return result;
                        }

                        // The device answers NumericParamsCommand(7, 0, 0) with a sequence number,
                        // which becomes FdNumber and is then used to read that document's TLV
                        // records. A missing sequence counts as failure.
                        var fiscalResponse = new FiscalResponse(connection.Process(new NumericParamsCommand(7, 0, 0), false, false, 6), 0);
                        if (!ValidateResult(fiscalResponse.Frame, ref message) || !fiscalResponse.Frame.IsSuccess ||
                            !fiscalResponse.Sequence.HasValue)
                        {
                            document.Error = message;
                            return result;
                        }

                        document.FdNumber = fiscalResponse.Sequence.Value;
                        List<TLVData> tlvRecords;
                        if (!ReadTlvRecords(fiscalResponse.Sequence.Value, false, out tlvRecords, ref message))
                        {
                            document.Error = message;
                            return result;
                        }

                        // The TLV tags are mapped as follows. Tag 1077 gives the fiscal sign
                        // string, tag 1038 gives the shift number if it is an int, and tag 1012
                        // gives the date if it is a DateTime. Any tag that is absent leaves its
                        // field unset.
                        document.FiscalSign = tlvRecords.FirstOrDefault(t => t.Tag == 1077)?.ValueString;
                        var shiftNumber = tlvRecords.FirstOrDefault(t => t.Tag == 1038)?.Value;
                        if (shiftNumber is int)
                            document.ShiftNumber = (uint) (int) shiftNumber;
                        var fdDate = tlvRecords.FirstOrDefault(t => t.Tag == 1012)?.Value;
                        if (fdDate is DateTime)
                            document.FdDate = (DateTime) fdDate;

                        // This branch returns without adding the document to receiptsCache, unlike
                        // the normal close path below.
                        CopyTotals(info, document);
                        document.Error = string.Empty;
                        logger.Debug(string.Format(ResourceStrings.GetString(41500), document));
                        return result;
                    }

                    // Marked positions are validated before the receipt is opened, so a bad mark
                    // leaves no open document on the device.
                    if (info.PositionsWithMark.Any() && !ValidatePositions(info.PositionsWithMark, ref message))
                    {
                        document.Error = message;
                        return result;
                    }

                    // Correction receipts reaching this point use CorrectionReceiptCommand with
                    // CorrectionInfo. Sale receipts open with a line item command whose flags come
                    // from the receipt type and the Print option.
                    var openResult = info.IsCorrectionReceipt
                        ? ExecuteCommand(new CorrectionReceiptCommand(info.Type, info.CorrectionInfo, ToTaxMode(info.TaxationType),
                                                                      info.CashierName, info.CashierInn), out response)
                        : ExecuteCommand(new LineItemCommand(GetReceiptFlags(info.Type, info.Print), info.CashierName, info.CashierInn,
                                                             ToTaxMode(info.TaxationType), null), out response);

                    if (!openResult.Success)
                    {
                        document.Error = openResult.Error;
                        return result;
                    }

                    if (!string.IsNullOrEmpty(info.AdditionalAttribute))
                    {
                        // The additional attribute is sent as a text line with code 33 and the
                        // AdditionalAttribute flag, after opening and before any positions.
                        var attributeResult = ExecuteCommand(new TextLineCommand(33, info.AdditionalAttribute, ReportFlags.AdditionalAttribute), out response);
                        if (!attributeResult.Success)
                        {
                            document.Error = ResourceStrings.GetString(41525) + attributeResult.Error;
                            return result;
                        }
                    }

                    foreach (var position in info.Positions)
                    {
                        // Under FFD 1.2, each position with a Nomenclature sends its escaped mark
                        // code before the position itself. The mark code is sent with the
                        // nomenclature's validation result.
                        if (isFfd12 && position.Nomenclature != null)
                        {
                            string markCode = ByteConversionExtensions.EscapeString(position.Nomenclature.InitialCode);
                            var markResult = ExecuteCommand(new ItemRecordCommand(markCode, (int) position.Nomenclature.ValidationResult, 1, 0, 0), out response);
                            if (!markResult.Success)
                            {
                                document.Error = ResourceStrings.GetString(41859) + markResult.Error;
                                return result;
                            }
                        }

                        // The agent data is sent before the item. Each step's error is prefixed
                        // with its own resource string, so the message shows which step failed.
                        var agentResult = ExecuteCommand(new CheckPositionAgentCommand(position, isFfd12), out response);
                        if (!agentResult.Success)
                        {
                            document.Error = ResourceStrings.GetString(41940) + agentResult.Error;
                            return result;
                        }

                        // PaymentObject is rewritten in place on the caller's position object
                        // before the item command reads it.
                        position.PaymentObject = Core.Helpers.Extensions.GetPaymentObjectByCurrentFFD(position.PaymentObject, isFfd12);
                        var positionResult = ExecuteCommand(new CheckPositionItemCommand(position, isFfd12), out response);
                        if (!positionResult.Success)
                        {
                            document.Error = ResourceStrings.GetString(41759) + positionResult.Error;
                            return result;
                        }
                    }

                    foreach (var payment in info.Payments)
                    {
                        // Payments are sent in list order, each with its method and amount. The
                        // first failure stops the loop.
                        var paymentResult = ExecuteCommand(new PaymentCommand(payment.Method, payment.Amount, null), out response);
                        if (!paymentResult.Success)
                        {
                            document.Error = ResourceStrings.GetString(41802) + paymentResult.Error;
                            return result;
                        }
                    }

                    // Totals are copied from info into document before closing, so they are also
                    // present on the failure paths below.
                    CopyTotals(info, document);
                    // RegisterCheckInfoCommand closes the receipt. The response is parsed into
                    // DocumentInfo, whose Total, Note, Date and Amount fill the fiscal fields
                    // below.
                    var documentInfo = new DocumentInfo(connection.Process(new RegisterCheckInfoCommand(info), false, false, 6));
                    logger.Info(string.Format(ResourceStrings.GetString(41093), documentInfo));
                    if (!documentInfo.Response.IsSuccess)
                    {
                        logger.Debug(ResourceStrings.GetString(41114));
                        // On a failed close, the fiscal storage info is requested with a one-byte
                        // zero argument. If the request succeeds, the fiscal number is logged for
                        // diagnosis.
                        var statusResponse = connection.Process(new PrintCommand(eCommandType.GET_FN_INFO, new byte[1]), false, false, 6);
                        if (statusResponse.IsSuccess)
                        {
                            string fiscalNumber = ReadFiscalNumber();
                            logger.Info(ResourceStrings.GetString(41167) + fiscalNumber);
                        }

                        // After a missing answer, a timeout or an invalid state, the printer
                        // status is read, provided the storage query above succeeded. If the
                        // printer reports a state other than OK, the receipt is returned with an
                        // empty Error, and no FD number, fiscal sign, date or shift is set. Every
                        // other failure returns the generic error text.
                        if (documentInfo.Response.ErrorCode == eErrorCode.NoAnswer ||
                            documentInfo.Response.ErrorCode == eErrorCode.CommandTimeout ||
                            documentInfo.Response.ErrorCode == eErrorCode.InvalidState)
                        {
                            if (statusResponse.IsSuccess)
                            {
                                var statusReport = new PrinterStatusReport(connection.Process(new PrintCommand(eCommandType.GET_PRINTER_STATUS, new byte[0]), false, false, 6));
                                logger.Info(string.Format(ResourceStrings.GetString(41194), statusReport));
                                if (statusReport.Packet.IsSuccess && statusReport.PrinterStatus != eVikiPrintPrinterStatus.OK)
                                {
                                    FillResult(document, false);
                                    document.Error = string.Empty;
                                    return result;
                                }
                            }
                        }

                        document.Error = ResourceStrings.GetString(40987);
                        return result;
                    }

                    FillResult(document, false);
                    // FdNumber comes from Total and ShiftNumber from Amount. If the response has
                    // no date, the local time DateTime.Now is used.
                    document.FdNumber = (uint) documentInfo.Total;
                    document.FiscalSign = documentInfo.Note;
                    document.FdDate = documentInfo.Date ?? DateTime.Now;
                    document.ShiftNumber = (uint) documentInfo.Amount;
                    document.Error = string.Empty;
                    // The document is stored in receiptsCache, the cache searched by
                    // ReadDocumentsFromFN when a receipt is retried.
                    receiptsCache.AddDoc(document, true);
                    logger.Info("Возвращаемый результат: " + result.ToJson());
                    return result;
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Ошибка при проведении операции");
                    // The exception text is written into the first element, and the list is still
                    // returned to the caller.
                    document.Error = "Ошибка при проведении операции: " + e.Message;
                    return result;
                }
                finally
                {
                    // This runs on every return path, including the early error returns and the
                    // catch block, before syncLock is released.
                    if (Settings.ReleaseConnection && connection != null)
                        connection.CanRead();
                }
            }
        }

    }
}
