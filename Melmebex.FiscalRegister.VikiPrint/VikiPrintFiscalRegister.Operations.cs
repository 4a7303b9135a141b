/*
 * Wraps the device's fiscal operations: argument checks, status and last-document queries, amount
 * entry with document closing, shift closing and date/time sync before a device command, plus
 * receipt flag building. Each device exchange goes through connection.Process with the same
 * trailing arguments, and failures are turned into error text through ValidateResult rather than
 * thrown. Shift closing and date sync read the status first and act only when the shift flags
 * allow it. When withCheck is false, print flags are set before the device command and cleared
 * after it.
 */
using System;
using System.Linq;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.FiscalRegister.VikiPrint.Enums;

namespace Melmebex.FiscalRegister.VikiPrint
{
    public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister, IDevice, IDisposable
    {
        /// <summary>
        /// Stops at the first failing rule and returns false with its message; a null or empty
        /// value skips its rule. For example, an 11-character serial fails, and so does a
        /// 16-character fnSerial with one letter in it.
        /// </summary>
        private bool ValidateArguments(string serialNumber, string fnSerial, ref string serialNumberValidateError)
        {
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length > 10)
            {
                serialNumberValidateError = "В налаштуваннях вказано некоректний заводський номер каси";
                return false;
            }

            // char.IsNumber accepts any Unicode numeric character, not just ASCII digits.
            if (!string.IsNullOrEmpty(fnSerial) && (fnSerial.Length != 16 || fnSerial.Any(c => !char.IsNumber(c))))
            {
                serialNumberValidateError = "В налаштуваннях вказано некоректний фіскальний номер ФН";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs three independent queries, and a failing one does not stop the rest; its field
        /// stays at the default while ValidateResult updates error. The caller's error is the
        /// starting value of the error reported.
        /// </summary>
        private FiscalRegisterDocumentResult ReadFiscalDocument(string error = null)
        {
            logger.Debug("Get last document...");

            try
            {
                FiscalRegisterDocumentResult res = new FiscalRegisterDocumentResult();

                FiscalResponse shiftResponse = new FiscalResponse(connection.Process(new NumericParamsCommand(Constants.ach(21), 0, 0), false, false, Constants.ach(6)), 0);
                if (shiftResponse.Frame.IsSuccess)
                    res.ShiftNumber = shiftResponse.Shift?.Number ?? 0;
                else
                    ValidateResult(shiftResponse.Frame, ref error);

                ResponseRecord fdInfoRecord = new ResponseRecord(connection.Process(new StatusRequestCommand(), false, false, Constants.ach(6)));
                if (fdInfoRecord.Frame.IsSuccess)
                {
                    // A missing reference becomes 0.
                    res.FdNumber = fdInfoRecord.Reference.GetValueOrDefault();
                    res.FiscalSign = fdInfoRecord.Description;
                }
                else
                    ValidateResult(fdInfoRecord.Frame, ref error);

                ReplyData dateReply = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.LastDocumentDate, null), false, false, Constants.ach(6)));
                if (dateReply.Packet.IsSuccess)
                    res.FdDate = dateReply.Timestamp ?? DateTime.Now;
                else
                    ValidateResult(dateReply.Packet, ref error);

                res.Error = error;

                return res;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "GetLastDocument exception");
                return new FiscalRegisterDocumentResult() { Error = $"Виняток при отриманні даних про останній документ: {ex.Message}" };
            }
        }

        private ReportEnvelope ReadStatus()
        {
            logger.Debug("Get FRStatus...");

            // The status request carries an empty payload.
            DetailedRecord statusRecord = new DetailedRecord(connection.Process(new PrintCommand(eCommandType.GET_STATUS, new byte[0]), false, false, Constants.ach(6)));

            logger.Debug($"FRStatus: {statusRecord}");

            // Callers handle a null envelope by treating it as "no status flags".
            return statusRecord.Details;
        }

        /// <summary>
        /// The close-document command is sent only if the amount was accepted. Otherwise the
        /// amount's result is returned unchanged.
        /// </summary>
        private BaseFiscalRegisterResult SendAmount(decimal sum)
        {
            FiscalMessage message;
            BaseFiscalRegisterResult res = ExecuteCommand(new AmountCommand(sum), out message);

            if (!res.Success)
                return res;

            // The close reply is not inspected here. Its result is completed by FillResult.
            res = ExecuteCommand(new PrintCommand(eCommandType.CLOSE_DOCUMENT, new byte[0]), out message);

            FillResult(res, false);

            return res;
        }

        private BaseFiscalRegisterResult ExecuteCommand(PrintCommand command, out FiscalMessage message)
        {
            // The out parameter is assigned before anything can throw, so callers get null when
            // Process throws.
            message = null;
            try
            {
                string error = string.Empty;

                message = connection.Process(command, false, false, Constants.ach(6));

                // On a rejected command, a CANCEL is sent to abort the open document. A failed
                // cancel is only logged, and the result still carries the original command's
                // error.
                if (!ValidateResult(message, ref error))
                {
                    logger.Info($"Command {command.CommandType} error: {error}");

                    FiscalMessage cancelMessage = connection.Process(new PrintCommand(eCommandType.CANCEL, new byte[0]), false, false, Constants.ach(6));
                    if (!cancelMessage.IsSuccess)
                    {
                        string cancelError = string.Empty;
                        ValidateResult(cancelMessage, ref cancelError);
                        logger.Warn($"Cancel document error: {cancelError}.");
                    }
                }

                // After a successful command, error is still empty.
                return new BaseFiscalRegisterResult() { Error = error };
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Exception while executing command {command.CommandType}");
                return new BaseFiscalRegisterResult() { Error = $"Помилка при виконанні команди {command.CommandType}" };
            }
        }

        /// <summary>
        /// Acts only when the status says the shift has expired. A null status or a non-expired
        /// shift returns true without sending anything.
        /// </summary>
        private bool TryCloseShift(string kkmSerialNumber, string fnSerialNumber, bool withCheck, out string error)
        {
            error = string.Empty;

            ReportEnvelope status = ReadStatus();
            if (status == null || !status.Details.HasFlag(Features.ShiftExpired))
                return true;

            // A null result is reported like a failure, with an empty error detail.
            CloseShiftResult closeShiftRes = CloseShift(kkmSerialNumber, fnSerialNumber, withCheck);
            if (closeShiftRes == null || !closeShiftRes.Success)
            {
                error = $"Помилка при закритті зміни: {closeShiftRes?.Error}";
                return false;
            }

            return true;
        }

        private CloseShiftResult CloseShift(string kkmSerialnumber, string fnSerialnumber, bool withCheck)
        {
            CloseShiftResult closeShiftRes = null;

            try
            {
                string error = string.Empty;

                // The stored device values from GetResult() are validated here, not the parameters
                // passed in.
                if (!ValidateArguments(GetResult().SerialNumber, GetResult().FnNumber, ref error))
                    return new CloseShiftResult() { Error = error };

                if (!withCheck)
                    SetPrintFlags();

                FiscalMessage message = connection.Process(new TextCommand(kkmSerialnumber, fnSerialnumber), false, false, Constants.ach(6));

                if (!message.IsSuccess)
                {
                    // With no answer the command may still have been executed, so the shift state
                    // is queried. A Closed shift, or a failed shift query, falls through to
                    // reading the last document as if the close succeeded.
                    if (message.ErrorCode == eErrorCode.NoAnswer)
                    {
                        FiscalResponse shiftResponse = new FiscalResponse(connection.Process(new NumericParamsCommand(Constants.ach(21), 0, 0), false, false, Constants.ach(6)), 0);
                        if (shiftResponse.Frame.IsSuccess)
                        {
                            ShiftInfo shift = shiftResponse.Shift;
                            if (shift == null || shift.State != eShiftState.Closed)
                                return new CloseShiftResult() { Error = "Пристрій не відповідає" };
                        }
                    }
                    else if (!ValidateResult(message, ref error))
                        return new CloseShiftResult() { Error = error };
                }

                // The error gathered so far seeds the document result, so a validation message
                // survives alongside the document data.
                CloseShiftResult documentRes = new CloseShiftResult(ReadFiscalDocument(error));

                FillResult(documentRes, false);

                closeShiftRes = documentRes;

                logger.Info($"Close shift response: {message}");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception while CloseShift");
                closeShiftRes = new CloseShiftResult() { Error = $"Виняток при відкритті зміни: {ex.Message}" };
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so flags set above
                // are always cleared here.
                if (!withCheck)
                    ClearPrintFlags();
            }

            return closeShiftRes;
        }

        private bool TrySyncDateTime(string kkmSerialNumber, string fnSerialNumber, bool withCheck, CheckTimeDifferenceInfo timeDiff, ref string error)
        {
            // Sync is skipped, with true returned, while a shift is open or expired. A null status
            // goes on to the time check.
            ReportEnvelope status = ReadStatus();
            if (status != null)
            {
                if (status.Details.HasFlag(Features.ShiftOpened))
                    return true;

                if (status.Details.HasFlag(Features.ShiftExpired))
                    return true;
            }

            // When the helper reports true, this method returns false with the error the helper
            // wrote through its out parameter, and no command is sent.
            if (Helpers.HasDatetimeDifference(GetDeviceDateTime, TrySetDateTime, timeDiff, out error, GetLastDateTime, true))
                return false;

            if (!withCheck)
                SetPrintFlags();

            FiscalMessage message = connection.Process(new DualTextCommand(kkmSerialNumber, fnSerialNumber), false, false, Constants.ach(6));

            if (!withCheck)
                ClearPrintFlags();

            // The result of the dual-text command alone decides the return value.
            return ValidateResult(message, ref error);
        }

        /// <summary>
        /// Starts from DOC_EMPTY and adds one type flag; receipt types not listed keep only
        /// DOC_EMPTY. Example: SaleReturn with isFirstReport false gives DOC_EMPTY | DOC_CHECK_VS |
        /// DOC_NEXT_PART.
        /// </summary>
        private AttributeFlags GetReceiptFlags(eReceiptType receiptType, bool isFirstReport = true)
        {
            AttributeFlags doRType = AttributeFlags.DOC_EMPTY;

            switch (receiptType)
            {
                case eReceiptType.Sale:
                    doRType |= AttributeFlags.DOC_CHECK_ZE;
                    break;
                case eReceiptType.SaleReturn:
                    doRType |= AttributeFlags.DOC_CHECK_VS;
                    break;
                case eReceiptType.Purchase:
                    doRType |= AttributeFlags.DOC_CHECK_POS;
                    break;
                case eReceiptType.PurchaseReturn:
                    doRType |= AttributeFlags.DOC_CHECK_SV;
                    break;
            }

            // Marks every part after the first as a continuation.
            if (!isFirstReport)
                doRType |= AttributeFlags.DOC_NEXT_PART;

            return doRType;
        }
    }
}
