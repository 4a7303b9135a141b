/*
 * Implements three fiscal register operations on the driver object: registering a sales or
 * correction receipt, checking marking codes, and opening the cash drawer. Each operation takes
 * lockObject so that calls on the shared driver do not interleave. When Settings.ReleaseConnection
 * is set, each one also connects through TryConnect2 inside the lock and calls DisconnectDriver in
 * finally. RegisterCheck runs a fixed sequence of steps: checks, retry lookup, opening the
 * document, positions, receipt-level tags, totals and closing. The fiscal data format (FFD)
 * version in lastResult chooses both the driver calls and the tags sent. Each operation reports
 * failure through an Error string on its result rather than by throwing.
 */
using DrvFRLib;
using NLog;
using Melmebex.Core.Devices;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        #region Внешние методы

        /// <summary>
        /// Every return path, the catch included, returns the same list, whose first element is
        /// result. Callers can therefore read the outcome of this command at index 0, with any
        /// receipts found for retried commands after it.
        /// </summary>
        public List<SaleResult> RegisterCheck(RegisterCheckInfo info)
        {
            logger.Debug($"Вызов операции RegisterCheck параметр: {info}");
            SaleResult result = new SaleResult() { CommandId = info.Id };
            List<SaleResult> results = new List<SaleResult> { result };
            // Validation reports its problem through the ref result, so the one-element list is
            // returned without touching the device.
            if (!info.ValidateCheckInfo(ref result))
            {
                return results;
            }
            string error;
            if (!TryConnect(out error))
            {
                result.Error = error;
                return results;
            }
            lock (lockObject)
            {
                try
                {
                    if (Settings.ReleaseConnection
                        && !TryConnect2(out error))
                    {
                        result.Error = error;
                        return results;
                    }
                    // Any document left pending on the device is dealt with before a new one is
                    // opened. If that fails, nothing else is sent.
                    if (!ResolvePendingDocument(out error))
                    {
                        result.Error = error;
                        return results;
                    }
                    // Поиск ранее зарегистрированных документов в ФН
                    if (info.RetryForCommands != null && info.RetryForCommands.Any())
                    {
                        // Receipts already stored for the commands being retried are looked up by
                        // command id, using receiptsCache and FindReceiptByCommandId, and appended
                        // after result.
                        List<SaleResult> currentResults = Helpers.ReadDocumentsFromFN(info.RetryForCommands, receiptsCache, FindReceiptByCommandId);
                        results.AddRange(currentResults);
                    }
                    // Any receipt found for a retried command means the sale may already be
                    // registered. Result is then marked ForcedSuccess with an explanatory message,
                    // and no new receipt is created. For example, one found receipt gives Count 2,
                    // and the method returns here.
                    if (results.Count > 1)
                    {
                        result.ForcedSuccess = true;
                        result.Error = "По документу найдено несколько чеков. В результат операции добавлен найденный чек с наибольшим порядковым номером. Проверьте документ в ОФД и при необходимости обратитесь в службу поддержки Melmebex.";
                        return results;
                    }
                    // Error may still hold text from the connection calls. It is cleared so that
                    // only messages from the steps below can reach result.Error at the end.
                    error = string.Empty;
                    //Признак агента может быть заполнен только в ФФД 1.2
                    if (info.Positions.Any(x => x.AgentPositionSign != eAgentTaskSign.NONE) && lastResult.FfdVersionValue
                        >= eFfdMode.Ffd120)
                    {
                        // Only reached when a position carries an agent sign and the FFD is 1.2 or
                        // later. The value read from the FN is cast to Options, and the receipt is
                        // refused unless AgentFlag is set.
                        Options fnOptions = (Options)ReadFnValue(1060, 1, 20);
                        if (!fnOptions.HasFlag(Options.AgentFlag))
                        {
                            result.Error = "Версия ФФД не предусматривает признак агента, проверьте ФН и обоснованность его прошивки.";
                            return results;
                        }
                    }
                    // Проверка даты/времени ККТ
                    if (Helpers.HasDatetimeDifference(GetEcrDateTime,
                        SetDateAndTime,
                        info.Settings?.CheckTimeDifference, out error, null, false))
                    {
                        result.Error = error;
                        return results;
                    }
                    // CloseShift3 must succeed before EnsureSessionOpened runs. A failure in
                    // either aborts before any document is opened.
                    if (!CloseShift3(info.CashierName, info.CashierInn, info.Print, out error))
                    {
                        result.Error = error;
                        return results;
                    }
                    // Проверка открытия смены
                    if (!EnsureSessionOpened(info.CashierName, info.CashierInn, info.Print, info.Settings?.CheckTimeDifference, ref error))
                    {
                        result.Error = error;
                        return results;
                    }
                    // Проверка кодов маркировки
                    if (info.PositionsWithMark.Any()
                        && !CheckMarkingCodes(info.PositionsWithMark, ref error))
                    {
                        result.Error = error;
                        return results;
                    }
                    // Runs only for receipts that are not printed.
                    if (!info.Print)
                    {
                        WriteDefaultField(ref error);
                    }
                    // Установка типа чека
                    driver.CheckType = MapReceiptType(info.Type);
                    // Открытие чека
                    if (info.IsCorrectionReceipt)
                    {
                        // FFD below 1.05 starts a correction with FNBeginCorrectionReceipt. Later
                        // versions use FNOpenCheckCorrection. The same version test decides every
                        // later branch for correction receipts.
                        bool isStarted =
                            lastResult.FfdVersionValue < eFfdMode.Ffd105
                            ? InvokeDeviceFunction(driver.FNBeginCorrectionReceipt, ref error, false, null)
                            : InvokeDeviceFunction(driver.FNOpenCheckCorrection, ref error, false, null);
                        if (!isStarted)
                        {
                            result.Error = $"Документ не может быть начат. {error}";
                            return results;
                        }
                        // In the pre-1.05 correction format, the base document number (1179) and
                        // date (1178) go right after opening. No positions are added in that
                        // format.
                        if (lastResult.FfdVersionValue < eFfdMode.Ffd105)
                        {
                            SendFnTag(1179, eFnTagType.String, info.CorrectionInfo.CorrectionBaseNumber, false, ref error);
                            SendFnTag(1178, eFnTagType.Time, info.CorrectionInfo.CorrectionBaseDocDate.Date, false, ref error);
                        }
                    }
                    else if (!InvokeDeviceFunction(driver.OpenCheck, ref error, false, null))
                    {
                        result.Error = $"Документ не может быть открыт. {error}";
                        return results;
                    }
                    // Добавление позиции товара
                    if (!info.IsCorrectionReceipt || lastResult.FfdVersionValue >= eFfdMode.Ffd105)
                    {
                        bool isFfd120 = lastResult.FfdVersionValue >= eFfdMode.Ffd120;
                        foreach (CheckPosition position in info.Positions)
                        {
                            // CheckType is set again for each position with the alternate mapping,
                            // overriding the value set before the document was opened.
                            driver.CheckType = MapReceiptTypeAlternate(info.Type);
                            // The price is rounded to two decimal places before it reaches the
                            // driver, so 12.344 is sent as 12.34. Quantity is converted to double
                            // because that is the driver property's type.
                            driver.Price = Math.Round(position.Price, 2);
                            driver.Quantity = (double)position.Quantity;
                            //Мера количества передаётся только в ФФД 1.2
                            if (isFfd120)
                            {
                                driver.MeasureUnit = (int)position.MeasureType;
                            }
                            // With TaxValueEnabled and Summ1Enabled off, the driver gets only the
                            // tax type and the price and quantity for this position, not
                            // ready-made tax or sum values.
                            driver.TaxValueEnabled = false;
                            driver.Tax1 = MapTaxType(position.Tax);
                            driver.Summ1Enabled = false;
                            driver.Department = 1;
                            driver.PaymentTypeSign = (int)position.PaymentMethod;
                            driver.PaymentItemSign = (int)position.PaymentObject.GetPaymentObjectByCurrentFFD(isFfd120);
                            driver.StringForPrinting = position.Name;
                            logger.Info($"Вызов _driver.FNOperation, параметры : StringForPrinting {driver.StringForPrinting} Price {driver.Price} Quantity {driver.Quantity} Tax1 {driver.Tax1}  PaymentTypeSign {driver.PaymentTypeSign} PaymentItemSign {driver.PaymentItemSign}");
                            // Each position is registered only after all its driver properties are
                            // set. A failure here abandons the receipt with the error so far.
                            if (!InvokeDeviceFunction(driver.FNOperation, ref error, false, null))
                            {
                                result.Error = $"Документ не может быть создан. {error}";
                                return results;
                            }
                            //Тег 1226 (ИНН поставщика)
                            SendFnTag(1226, eFnTagType.String, position.SupplierInn, true, ref error);
                            //Тег 1222
                            if (position.AgentPositionSign != eAgentTaskSign.NONE)
                            {
                                SendFnTag(1222, eFnTagType.Byte, (int)position.AgentPositionSign, true, ref error);
                                // The composite tag 1223 is built from the position's agent fields
                                // and sent only if BuildAgentFields returned at least one entry.
                                Dictionary<int, string> agentSignDictionary = BuildAgentFields(position);
                                //Составной тег 1223 отправляется только при наличии в нем нужных тегов
                                if (agentSignDictionary.Count > 0)
                                {
                                    SendStlvTags(1223, agentSignDictionary, ref error, true);
                                }
                            }
                            //Составной тег 1224 (Телефон поставщика и/или Имя поставщика)
                            if (!string.IsNullOrEmpty(position.SupplierPhone)
                                || !string.IsNullOrEmpty(position.SupplierName))
                            {
                                SendStlvTags(1224,
                                    new Dictionary<int, string>()
                                    {
                                        { 1171, position.SupplierPhone },
                                        { 1225, position.SupplierName },
                                    }, ref error, true);
                            }
                            // The barcode is sent only when Nomenclature is not null and its
                            // InitialCode is non-empty. Unlike the tag calls, a failure here
                            // aborts the receipt.
                            if (!string.IsNullOrEmpty(position.Nomenclature?.InitialCode))
                            {
                                driver.BarCode = position.Nomenclature.InitialCode;
                                if (!InvokeDeviceFunction(driver.FNSendItemBarcode, ref error, false, null))
                                {
                                    result.Error = $"Документ не может быть создан. {error}";
                                    return results;
                                }
                            }
                        }
                    }
                    // In FFD 1.05 and later, the correction type and its base document details are
                    // sent after the positions, not right after opening.
                    if (info.IsCorrectionReceipt && lastResult.FfdVersionValue >= eFfdMode.Ffd105)
                    {
                        SendFnTag(1173, eFnTagType.Byte, (int)info.CorrectionInfo.CorrectionType, false, ref error);
                        SendFnTag(1179, eFnTagType.String, info.CorrectionInfo.CorrectionBaseNumber, false, ref error);
                        SendFnTag(1178, eFnTagType.Time, info.CorrectionInfo.CorrectionBaseDocDate.Date, false, ref error);
                    }

                    // Before FFD 1.2, buyer name and INN are sent as separate tags 1227 and 1228.
                    // From 1.2 they are wrapped in composite tag 1256.
                    if (lastResult.FfdVersionValue < eFfdMode.Ffd120)
                    {
                        SendFnTag(1227, eFnTagType.String, info.ClientName, false, ref error);
                        SendFnTag(1228, eFnTagType.String, info.ClientInn, false, ref error);
                    }
                    else
                    {
                        // The two alternatives together come down to one test: ClientInn is
                        // non-empty. A name without an INN therefore sends nothing in FFD 1.2.
                        if (!string.IsNullOrEmpty(info.ClientInn) && !string.IsNullOrEmpty(info.ClientName) ||
                            !string.IsNullOrEmpty(info.ClientInn) && string.IsNullOrEmpty(info.ClientName))
                        {
                            SendStlvTags(1256, new Dictionary<int, string>() { { 1227, info.ClientName }, { 1228, info.ClientInn } }, ref error, false);
                        }
                    }
                    SendFnTag(1192, eFnTagType.String, info.AdditionalAttribute, false, ref error);
                    // Receives the cashier name and INN. A false return aborts before totals are
                    // set.
                    if (!SendCustomerContacts(info.CashierName, info.CashierInn, ref error))
                    {
                        result.Error = error;
                        return results;
                    }
                    // The email is sent by calling the driver method directly rather than through
                    // InvokeDeviceFunction, so its outcome does not reach error.
                    if (!string.IsNullOrEmpty(info.ClientContact))
                    {
                        logger.Debug($"Отправка email получателя {info.ClientContact}");
                        driver.CustomerEmail = info.ClientContact;
                        driver.FNSendCustomerEmail();
                    }
                    driver.TaxType = (int)info.TaxationType;
                    #region .ASSERT
                    logger.Debug($"Сумма {info.Total}");
                    logger.Debug($"Сумма наличными {info.CashTotal}");
                    logger.Debug($"Сумма безналичными {info.CardTotal}");
                    logger.Debug($"Сумма предоплата {info.PrepaidTotal}");
                    logger.Debug($"Сумма постоплата {info.CreditTotal}");
                    logger.Debug($"Сумма встречное тпд {info.OtherTotal}");
                    #endregion ASSERT
                    // The pre-1.05 correction receipt uses one Summ layout. Summ1 is the grand
                    // total, Summ2 to Summ6 are cash, card, prepaid, credit and other, and Summ7
                    // to Summ12 hold tax sums for each VAT rate.
                    if (info.IsCorrectionReceipt
                        && lastResult.FfdVersionValue < eFfdMode.Ffd105)
                    {
                        driver.Summ1 = info.Total;
                        driver.Summ2 = info.CashTotal;
                        driver.Summ3 = info.CardTotal;
                        driver.Summ4 = info.PrepaidTotal;
                        driver.Summ5 = info.CreditTotal;
                        driver.Summ6 = info.OtherTotal;
                        driver.Summ7 = info.GetTaxSum(eTaxType.Vat20);
                        driver.Summ8 = info.GetTaxSum(eTaxType.Vat10);
                        driver.Summ9 = info.GetTaxSum(eTaxType.Vat18);
                        driver.Summ10 = info.GetTaxSum(eTaxType.Vat118);
                        driver.Summ11 = info.GetTaxSum(eTaxType.Vat0);
                        driver.Summ12 = info.GetTaxSum(eTaxType.VatWithout);
                    }
                    else
                    {
                        // In every other case, Summ1 carries cash and Summ2 carries card, and
                        // Summ3 to Summ6 are zeroed. Prepaid, credit and other go to Summ14 to
                        // Summ16. For example, 300 cash and 200 card give Summ1=300 and Summ2=200.
                        driver.Summ1 = info.CashTotal;
                        driver.Summ2 = info.CardTotal;
                        driver.Summ3 = decimal.Zero;
                        driver.Summ4 = decimal.Zero;
                        driver.Summ5 = decimal.Zero;
                        driver.Summ6 = decimal.Zero;
                        driver.Summ14 = info.PrepaidTotal;
                        driver.Summ15 = info.CreditTotal;
                        driver.Summ16 = info.OtherTotal;
                    }
                    //Составной тег 1084 (Дополнительный реквизит пользователя)
                    SendStlvTags(1084, new Dictionary<int, string>() { { 1085, "Bilet" }, { 1086, info.Id.ToString() } }, ref error, false);
                    if (info.IsCorrectionReceipt
                        && lastResult.FfdVersionValue < eFfdMode.Ffd105)
                    {
                        // CalculationSign is 3 for Purchase and 1 for every other receipt type. It
                        // is set together with CorrectionType, and only in the pre-1.05 correction
                        // path.
                        driver.CalculationSign = info.Type == eReceiptType.Purchase ? 3 : 1;
                        driver.CorrectionType = (int)info.CorrectionInfo.CorrectionType;
                    }
                    if (info.IsCorrectionReceipt
                        && lastResult.FfdVersionValue < eFfdMode.Ffd105)
                    {
                        // The pre-1.05 correction is built and closed in one call. All other
                        // documents are closed with FNCloseCheckEx.
                        if (!InvokeDeviceFunction(driver.FNBuildCorrectionReceipt2, ref error, false, null))
                        {
                            result.Error = $"Документ не может быть закрыт. {error}";
                            return results;
                        }
                    }
                    else
                    {
                        if (!InvokeDeviceFunction(driver.FNCloseCheckEx, ref error, false, null))
                        {
                            result.Error = $"Документ не может быть закрыт. {error}";
                            return results;
                        }
                    }
                    // Error may hold messages from tag calls that did not abort, so a closed
                    // receipt can still carry error text.
                    result.Error = error;
                    result.Total = info.Total;
                    // Document details are taken from the device's last document after closing, so
                    // this must run after the close call.
                    result.FillLiteStatusInfo(GetLastDocumentResult(null));
                    result.CashAmount = info.CashTotal;
                    result.CardAmount = info.CardTotal;
                    result.PrepaidAmount = info.PrepaidTotal;
                    result.CreditAmount = info.CreditTotal;
                    result.OtherAmount = info.OtherTotal;
                    UpdateResult(result, true);
                    // The finished result is stored in receiptsCache, which the retry lookup above
                    // searches by command id.
                    receiptsCache.AddDoc(result, true);
                    logger.Info($"Итог операции {results.ToJson(false, false, false, true)}");
                    return results;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Ошибка регистрации документа в ФР");
                    result.Error = $"Ошибка регистрации документа в ФР. Текст ошибки: {ex.Message}";
                    return results;
                }
                finally
                {
                    // Runs on every exit from the try block, early returns included, so the
                    // connection opened by TryConnect2 is released.
                    if (Settings.ReleaseConnection)
                        DisconnectDriver();
                }
            }
        }

        /// <summary>
        /// Проверка кодов маркировки
        /// </summary>
        /// <param name="markingCodes">Список кодов маркировки</param>
        /// <returns>Словарь ответов по каждому коду маркировки</returns>
        public MarkValidationResult ValidateMarkingCodes(List<string> markingCodes)
        {
            // The whole operation, connection included, runs under the lock. Here TryConnect2 runs
            // before TryConnect, while the other two methods call TryConnect before taking the
            // lock.
            lock (lockObject)
            {
                logger.Debug($"Вызов метода проверки коодов маркировки в Фискальном регистраторе: {string.Join("\n", markingCodes)} ");
                try
                {
                    if (Settings.ReleaseConnection)
                    {
                        if (!TryConnect2(out string errorMessage))
                        {
                            return new MarkValidationResult { Error = errorMessage };
                        }
                    }

                    if (!TryConnect(out string connectionError))
                    {
                        return new MarkValidationResult { Error = connectionError };
                    }

                    // Each code's call receives this string by ref, so a non-empty value after a
                    // call means that code failed.
                    string validateCommandError = string.Empty;
                    MarkValidationResult validationResult = new MarkValidationResult
                    {
                        Error = validateCommandError
                    };

                    // The first code that produces an error stops the loop. That code is not
                    // added, and codes checked before it keep their results. An empty list returns
                    // an empty dictionary with empty Error.
                    foreach (var code in markingCodes)
                    {
                        var result = ValidateMarkingCodeOnline(code, ref validateCommandError);

                        if (!string.IsNullOrEmpty(validateCommandError))
                        {
                            validationResult.Error = validateCommandError;
                            break;
                        }
                        validationResult.ValidationResultDictionary.Add(code, result);
                    }

                    // Update and logging happen whether or not a code failed. The last error, or
                    // empty, is logged.
                    UpdateResult(validationResult, false);
                    LogDeviceMessage("Проверка кодов маркировки", validateCommandError);
                    return validationResult;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Ошибка проверки кодов маркировки");
                    return new MarkValidationResult { Error = $"Ошибка проверки кодов маркировки. Текст ошибки: {ex.Message}" };
                }
                finally
                {
                    if (Settings.ReleaseConnection)
                        DisconnectDriver();
                }
            }
        }

        /// <summary>
        /// Выполнение операции OpenCashDrawer
        /// </summary>
        /// <returns>Результат операции OpenCashDrawer</returns>
        public BaseFiscalRegisterResult OpenCashDrawer()
        {
            // The connection is checked before the lock is taken, as in RegisterCheck.
            if (!TryConnect(out string error))
            {
                return new BaseFiscalRegisterResult()
                {
                    Error = error,
                };
            }
            lock (lockObject)
            {
                try
                {
                    logger.Debug("Вызов операции OpenCashDrawer");

                    if (Settings.ReleaseConnection
                        && !TryConnect2(out error))
                    {
                        return new BaseFiscalRegisterResult { Error = error };
                    }

                    // Error is cleared so that stale text from the connection checks is not
                    // reported as a drawer error.
                    error = string.Empty;

                    // The boolean result is not checked. Any failure is reported only through
                    // error, which is copied onto the returned result.
                    InvokeDeviceFunction(driver.OpenDrawer, ref error, false, null);

                    BaseFiscalRegisterResult result = new BaseFiscalRegisterResult() { Error = error };
                    LogDeviceMessage("Вызов операции OpenCashDrawer", error);
                    UpdateResult(result, false);
                    return result;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Ошибка открытия денежного ящика");
                    return new BaseFiscalRegisterResult { Error = $"Ошибка открытия денежного ящика. Текст ошибки: {ex.Message}" };
                }
                finally
                {
                    // As in the other operations, the driver is disconnected only when connections
                    // are released after each call.
                    if (Settings.ReleaseConnection)
                        DisconnectDriver();
                }
            }
        }
        #endregion Внешние методы
    }
}
