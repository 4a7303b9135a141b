/*
 * Finds past receipts by command id and prepares the device for a sale, all through the shared
 * driver and receipts cache. FindReceiptByCommandId checks the cache first, then walks fiscal
 * documents backwards from the driver's current document number. It reads each document's TLVs,
 * turns them into a SaleResult with ParseReceiptTlvs and caches it, stopping at the one whose
 * command id matches. SendStlvTags and CheckMarkingCodes push composite tags and marking codes to
 * the device. EnsureSessionOpened keeps an open shift or closes a stale one, then opens a new
 * shift. Driver failures are reported through errorMsg via InvokeDeviceFunction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DrvFRLib;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.FiscalRegister.ShtrihM.Resources;

namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>
    {
        #region receipt

        /// <summary>
        /// Returns null if the status read fails, if any exception is thrown, or if no matching
        /// document turns up within the scan window.
        /// </summary>
        private SaleResult FindReceiptByCommandId(Guid commandId)
        {
            logger.Debug(Strings.GetReceipt_, commandId);
            try
            {
                var commandSaleResult = receiptsCache.Receipts.FirstOrDefault(i => i.CommandId == commandId);
                if (commandSaleResult != null)
                    return commandSaleResult;
                string errorMsg = string.Empty;
                if (InvokeDeviceFunction(() => driver.FNGetStatus(), ref errorMsg, false, null) == false)
                {
                    logger.Warn(Strings.GetReceipt_FNGetStatus_ + errorMsg);
                    return null;
                }
                // Read right after a successful FNGetStatus call and used as the starting point of
                // the backward scan.
                var endReceiptNumber = (uint)driver.DocumentNumber;
                // At most 25 document numbers are examined, cached ones included. Starting at 100,
                // the loop visits 100 down to 76, or stops early once the number reaches 0.
                int iterCount = 25;
                while (iterCount > 0 && endReceiptNumber > 0)
                {
                    logger.Debug(Strings.GetReceipt_LoopStart, endReceiptNumber, iterCount);
                    commandSaleResult =
                        receiptsCache.Receipts.FirstOrDefault(i => i.FdNumber == endReceiptNumber);
                    // Every cached receipt was already compared by CommandId above, so a cached
                    // document cannot match. It is skipped without a device read but still uses up
                    // one try.
                    if (commandSaleResult != null)
                    {
                        iterCount--;
                        endReceiptNumber--;
                        continue;
                    }
                    var receipt = GetFiscalDocumentTlv(endReceiptNumber, ref errorMsg);
                    // Both counters move before the error check, so a document that fails to load
                    // still uses up one of the 25 tries.
                    iterCount--;
                    endReceiptNumber--;
                    if (string.IsNullOrEmpty(errorMsg) == false || receipt == null || receipt.Any() == false)
                    {
                        logger.Warn(Strings.GetReceipt_LoopNoReceiptInfo, endReceiptNumber, errorMsg);
                        continue;
                    }
                    var saleResult = ParseReceiptTlvs(receipt);
                    UpdateResult(saleResult, false);
                    // Documents that don't match are cached too, so later lookups can find them at
                    // the first cache check without reading the device again.
                    receiptsCache.AddDoc(saleResult, false);
                    if (saleResult.CommandId == commandId)
                    {
                        logger.Debug(Strings.GetReceipt_LoopEnd, commandId, saleResult);
                        return saleResult;
                    }
                }
                logger.Warn(Strings.GetReceipt_NoInfoWereGettedByCommandId, commandId);
                return null;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, Strings.GetReceipt_Error, commandId);
                return null;
            }
        }

        /// <summary>
        /// Each TLV is parsed inside its own try, so a malformed value only logs a warning and
        /// leaves that field unset while the other tags are still read. Tags not listed in the
        /// switch are ignored.
        /// </summary>
        private SaleResult ParseReceiptTlvs(List<TLVData> tlvDatas)
        {
            var result = new SaleResult();
            foreach (var tlvData in tlvDatas)
            {
                try
                {
                    switch (tlvData.Tag)
                    {
                        case ReceiptTags.TotalAmount:
                            decimal total;
                            // TryParse does not throw: a value that fails to parse under the
                            // invariant culture sets the amount to 0.
                            decimal.TryParse(tlvData.ValueString, NumberStyles.Number,
                                CultureInfo.InvariantCulture, out total);
                            result.Total = total;
                            break;
                        case ReceiptTags.CashAmount:
                            decimal cash;
                            decimal.TryParse(tlvData.ValueString, NumberStyles.Number,
                                CultureInfo.InvariantCulture, out cash);
                            result.CashAmount = cash;
                            break;
                        case ReceiptTags.CardAmount:
                            decimal card;
                            decimal.TryParse(tlvData.ValueString, NumberStyles.Number,
                                CultureInfo.InvariantCulture, out card);
                            result.CardAmount = card;
                            break;
                        case ReceiptTags.PrepaidAmount:
                            decimal prepaid;
                            decimal.TryParse(tlvData.ValueString, NumberStyles.Number,
                                CultureInfo.InvariantCulture, out prepaid);
                            result.PrepaidAmount = prepaid;
                            break;
                        case ReceiptTags.CreditAmount:
                            decimal credit;
                            decimal.TryParse(tlvData.ValueString, NumberStyles.Number,
                                CultureInfo.InvariantCulture, out credit);
                            result.CreditAmount = credit;
                            break;
                        case ReceiptTags.OtherAmount:
                            decimal other;
                            decimal.TryParse(tlvData.ValueString, NumberStyles.Number,
                                CultureInfo.InvariantCulture, out other);
                            result.OtherAmount = other;
                            break;
                        case ReceiptTags.ShiftNumber:
                            // uint.Parse, DateTime.Parse and Guid.Parse throw on bad input, and
                            // the per-tag catch below handles it. DateTime.Parse uses the current
                            // culture.
                            result.ShiftNumber = uint.Parse(tlvData.ValueString);
                            break;
                        case ReceiptTags.FdDateTime:
                            result.FdDate = DateTime.Parse(tlvData.ValueString);
                            break;
                        case ReceiptTags.FdNumber:
                            result.FdNumber = uint.Parse(tlvData.ValueString);
                            break;
                        case ReceiptTags.FD:
                            result.FiscalSign = tlvData.ValueString;
                            break;
                        case ReceiptTags.InputData:
                            // InputData holds a nested STLV, and the command id is read from the
                            // child tag inside it. The continue statements move on to the next
                            // TLV, leaving CommandId as it was.
                            var inputData = tlvData.Value as STLVData;
                            if (inputData == null)
                            {
                                // result.FdNumber is only filled in here if the FdNumber tag came
                                // earlier in the list.
                                logger.Warn(Strings.ReceiptQueryTlv_InputDataContainsNoData, result.FdNumber);
                                continue;
                            }
                            var cmdId = inputData.TlvDatas.FirstOrDefault(i => i.Tag == ReceiptTags.CommandId);
                            if (cmdId == null)
                            {
                                logger.Warn(Strings.ReceiptQueryTlv_InputDataContainsNoData, result.FdNumber);
                                continue;
                            }
                            result.CommandId = Guid.Parse(cmdId.ValueString);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, Strings.GetReceipt_GetSaleResultFromTlv, tlvData.Tag, tlvData.Value,
                        tlvData.ValueString);
                }
            }
            return result;
        }

        /// <summary>
        /// Sets TagNumber, opens the composite tag, adds one record per entry, then sends it. If
        /// every value is null, nothing is sent. A failing step writes to errorMsg but does not
        /// stop the later steps.
        /// </summary>
        private void SendStlvTags(int tlvTag, Dictionary<int, string> sectionTlvData, ref string errorMsg, bool useSectionId = false)
        {
            logger.Info(Strings.FNSendSectionBeginTlv_, tlvTag, sectionTlvData.ToLogString(), useSectionId);
            if (sectionTlvData.All(i => i.Value == null))
                return;
            driver.TagNumber = tlvTag;
            logger.Debug(Strings.FNSendSTLVData, tlvTag);
            InvokeDeviceFunction(() => driver.FNBeginSTLVTag(), ref errorMsg, false, null);
            foreach (var keyValuePair in sectionTlvData)
            {
                AddTagRecord(keyValuePair.Key, keyValuePair.Value, ref errorMsg);
            }
            logger.Debug(Strings.FNSendSTLVData, tlvTag);
            // useSectionId chooses FNSendSTLVTagOperation over FNSendSTLVTag to close the
            // composite tag.
            if (useSectionId)
                InvokeDeviceFunction(() => driver.FNSendSTLVTagOperation(), ref errorMsg, false, null);
            else
                InvokeDeviceFunction(() => driver.FNSendSTLVTag(), ref errorMsg, false, null);
        }

        /// <summary>
        /// Returns true without touching the device when there are no positions or the FFD version
        /// is below 1.2. Positions without a Nomenclature are skipped.
        /// </summary>
        private bool CheckMarkingCodes(List<CheckPosition> positions, ref string errorMsg)
        {
            bool result = true;
            if (positions == null || positions.Any() == false || lastResult.FfdVersionValue < FfdVersion.Ver12)
                return true;
            foreach (var cp in positions.Where(i => i.Nomenclature != null).ToList())
            {
                // Codes that match markingCodePattern are marked Ignored and are neither validated
                // online nor accepted.
                if (markingCodePattern.IsMatch(cp.Nomenclature.InitialCode))
                {
                    logger.Debug(Strings.GetMarks_4Gs1NotMatch, cp.Nomenclature.InitialCode);
                    cp.Nomenclature.ValidationResult = eMarkingCodeOnlineValidationResult.Ignored;
                    continue;
                }
                cp.Nomenclature.ValidationResult =
                    ValidateMarkingCodeOnline(cp.Nomenclature.InitialCode, ref errorMsg);
                // An online validation error only stops the whole check when the device's last
                // error code equals ReconnectDelay. Otherwise errorMsg is cleared so acceptance
                // can still go ahead.
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    var ex = GetLastErrorInfo();
                    if (ex.Code == ReconnectDelay)
                    {
                        result = false;
                        break;
                    }
                    errorMsg = string.Empty;
                }
                // If acceptance fails, errorMsg is replaced with a message carrying the shortened
                // code, and the loop stops with false.
                if (InvokeDeviceFunction(() => driver.FNAcceptMakringCode(), ref errorMsg, false, null) == false)
                {
                    errorMsg = Strings.GetMarks_Err + cp.Nomenclature.InitialCode.CutMarkingCode();
                    result = false;
                    break;
                }
            }
            return result;
        }

        #endregion

        #region openSession

        /// <summary>
        /// Returns true at once when the shift is already open. If the session parameters can't be
        /// read, it skips the state check and tries to open a new shift directly.
        /// </summary>
        private bool EnsureSessionOpened(string kkmPassword, string operationalPassword, bool force, CheckTimeDifferenceInfo checkTimeDiffInfo, ref string errorMsg)
        {
            var getSessionStateResult = InvokeDeviceFunction(() => driver.FNGetCurrentSessionParams(), ref errorMsg, false, null);
            if (getSessionStateResult)
            {
                // When EnsureReadyState returns true, the shift is treated as expired whatever
                // FNSessionState says, so it is closed before a new one is opened. States other
                // than Opened and Expired fall through to the opening sequence.
                var shiftState = EnsureReadyState()
                    ? eShiftState.Expired
                    : (eShiftState)driver.FNSessionState;
                switch (shiftState)
                {
                    case eShiftState.Opened:
                        return true;
                    case eShiftState.Expired:
                        CloseShift2(kkmPassword, operationalPassword, force);
                        break;
                }
            }
            // A clock difference aborts the opening. The out parameter replaces whatever errorMsg
            // held before.
            if (Helpers.HasDatetimeDifference(GetEcrDateTime, SetDateAndTime, checkTimeDiffInfo, out errorMsg, GetStatusDate, true))
                return false;
            // The default field is written only on a non-forced open.
            if (!force)
                WriteDefaultField(ref errorMsg);
            // The opening must run in this order: begin, send customer contacts, then finish the
            // open. The first failing step returns false with errorMsg set.
            if (InvokeDeviceFunction(() => driver.FNBeginOpenSession(), ref errorMsg, false, null) == false)
                return false;
            if (!SendCustomerContacts(kkmPassword, operationalPassword, ref errorMsg))
                return false;
            if (!InvokeDeviceFunction(() => driver.FNOpenSession(), ref errorMsg, false, null))
                return false;
            WaitUntilReady(15);
            return true;
        }
        #endregion
    }
}
