/*
 * Turns fiscal documents read from the register into SaleResult objects and answers a few device
 * queries. FetchSaleResult first looks in receiptsCache. Failing that, it asks the device for the
 * newest document number and walks backwards through up to five documents. Each one is read as TLV
 * tags, parsed by ParseSaleResult, completed by FillResult and added to the cache, until a
 * document's CommandId matches. GetTaxationType keeps the device's taxation type in a field after
 * the first successful read. ValidateMarkingCode may send a marking-code request twice.
 * ExtractTlvText formats a single tag value for printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.FiscalRegister.VikiPrint
{
    /// <summary>
    /// Класс драйвера ККМ Вики Принт
    /// </summary>
    public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        #region Приватные методы

        /// <summary>
        /// Вычитывание значения тега
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="tagCode"></param>
        /// <param name="prefixStr">Префикс</param>
        /// <param name="suffixStr">Суффикс</param>
        /// <param name="emptyValuesAsNull">Использовать нулевые или пустые значения как null</param>
        /// <param name="isNotString">Значение не строковое</param>
        /// <returns></returns>
        private string ExtractTlvText(List<TLVData> tags, int tagCode,
            string prefixStr = null, string suffixStr = null, bool emptyValuesAsNull = false,
            bool isNotString = false)
        {
            // Only the first tag with the given code is used, so duplicates later in the list are
            // ignored. A missing tag leaves tagData null.
            TLVData tagData = tags.FirstOrDefault(tag => tag.Tag == tagCode);

            // A missing tag or an empty ValueString always yields null, whatever emptyValuesAsNull
            // says.
            if (String.IsNullOrEmpty(tagData != null ? tagData.ValueString : null))
                return null;

            // Only when emptyValuesAsNull is set, a zero stored as double, int or UInt16, or this
            // exact ValueString literal, also yields null. Zeros of other numeric types still pass
            // through and are formatted.
            if (((tagData.ValueString == "1744") || ((tagData.Value is double) && ((double)tagData.Value) == 0) ||
                                                ((tagData.Value is int) && (((int)tagData.Value) == 0)) ||
                                                ((tagData.Value is UInt16) && (((UInt16)tagData.Value) == 0))) &&
                emptyValuesAsNull == true)
            {
                return null;
            }

            // Double values are formatted with the current culture, not ValueString. For example,
            // 12.5 with prefix "=" gives "=12.5", or "=12,5" under a culture that uses a decimal
            // comma.
            if ((isNotString) && (tagData.Value is double doubleValue))
            {
                return string.Format("{0}{1}{2}", prefixStr, doubleValue, suffixStr);
            }

            // All other values use the trimmed ValueString. For example, prefix "[", value " 7 "
            // and suffix "]" give "[7]"; a null prefix or suffix is inserted as empty text.
            return $"{prefixStr}{tagData.ValueString.Trim()}{suffixStr}";
        }



        #region Untangle

        /// <summary>
        /// Копирование итогов чека в результат продажной команды
        /// </summary>
        /// <param name="registerInfo">Информация о регистрации чека</param>
        /// <param name="result">Результат</param>
        private static void CopyTotals(RegisterCheckInfo registerInfo, SaleResult result)
        {
            result.CashAmount = registerInfo.CashTotal;
            result.CreditAmount = registerInfo.CreditTotal;
            result.PrepaidAmount = registerInfo.PrepaidTotal
            ;
            result.CardAmount = registerInfo.CardTotal;
            result.Total = registerInfo.Total;
            result.OtherAmount = registerInfo.OtherTotal;
        }

        /// <summary>
        /// Получение результата продажи по идентификатору команды
        /// </summary>
        /// <param name="commandId">Команда</param>
        /// <returns></returns>
        private SaleResult FetchSaleResult(Guid commandId)
        {
            logger.Debug($"Начинаем получение данных по команде {commandId}");
            try
            {
                // A result already recorded for this command is returned at once, with no device
                // traffic.
                SaleResult result = receiptsCache.Receipts.FirstOrDefault(r => r.CommandId == commandId);

                #region Если такой уже есть - то можно выходить
                //Если такой уже есть - то можно выходить
                if (result != null)
                    return result;
                #endregion

                string errText = string.Empty;

                // The Sequence of this reply is taken as the number of the newest fiscal document
                // and is the starting point of the backward search.
                FiscalResponse lastDocResponse = new FiscalResponse(connection.Process(new NumericParamsCommand(7, 0, 0), false, false, 6), 0);

                // Without a sequence number there is nothing to search from, so the method gives
                // up with null.
                if (!ValidateResult(lastDocResponse.Frame, ref errText) || !lastDocResponse.Sequence.HasValue)
                {
                    logger.Warn("ГР по команде: " + errText);
                    return null;
                }

                UInt32 docNum = lastDocResponse.Sequence.Value;

                #region Цикл по очереди запросов регистрации
                //Цикл по очереди запросов регистрации
                int attemptCounter = 5;
                // At most five documents are examined, newest first, stopping early at document
                // zero. For example, starting at 120 it tries 120, 119, 118, 117 and 116.
                while (attemptCounter > 0 && docNum > 0)
                {
                    logger.Debug($@"Запросили регистрацию {docNum}, осталось попыток {attemptCounter}");

                    //Документ уже есть в кеше - переходим к предыдущему
                    if (receiptsCache.Receipts.FirstOrDefault(r => r.FdNumber == docNum) != null)
                    {
                        // A cached document still uses up an attempt. If the five newest documents
                        // are all cached, the loop ends without reading anything.
                        attemptCounter--;
                        docNum--;
                        continue;
                    }

                    bool isRead = ReadTlvRecords(docNum, true, out List<TLVData> tags, ref errText);
                    // The counter and the number are decremented before the read result is
                    // checked, so a failed read also uses up an attempt.
                    attemptCounter--;
                    docNum--;

                    if (!isRead || tags == null || !tags.Any())
                    {
                        logger.Warn($"Не удалось прочитать ФД {docNum}: {errText}");
                        continue;
                    }

                    // Every document that is read is parsed, filled and cached even when it does
                    // not match. Later lookups for other commands can then succeed at the cache
                    // check or skip it in this loop.
                    result = ParseSaleResult(tags);
                    FillResult(result, false);
                    receiptsCache.AddDoc(result, false);

                    if (result.CommandId == commandId)
                    {
                        logger.Debug($"Найдено {commandId}@{result}");
                        return result;
                    }
                }
                #endregion

                logger.Warn($@"Троекратное получение не дало результата для {commandId}");
                return null;
            }
            catch (Exception ex)
            {
                // Any exception is turned into null, which callers cannot tell apart from "not
                // found".
                logger.Warn(ex, $@"Fatal on {commandId}");
                return null;
            }
        }

        /// <summary>
        /// Парсинг результата продажи из тегов фискального документа
        /// </summary>
        /// <param name="tags"></param>
        /// <returns></returns>
        private SaleResult ParseSaleResult(List<TLVData> tags)
        {
            // Fields whose tags are absent keep their defaults, for example zero amounts and
            // Guid.Empty as CommandId.
            SaleResult result = new SaleResult();
            // Each tag gets its own try block, so a malformed tag is logged and the remaining tags
            // are still parsed.
            foreach (TLVData itemData in tags)
                try
                {
                    switch (itemData.Tag)
                    {
                        case 1020: // Сумма по итогу чека
                            // Invariant culture with only a decimal point allowed: "150.00" gives
                            // 150. A failed parse, such as "-5" or "1,500", silently leaves 0.
                            decimal.TryParse(itemData.ValueString, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal sumTotal);
                            result.Total = sumTotal;
                            break;

                        case 1031: // Сумма по наличному платежу
                            decimal.TryParse(itemData.ValueString, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal sumCash);
                            result.CashAmount = sumCash;
                            break;

                        case 1081: // Сумма по карточному платежу
                            decimal.TryParse(itemData.ValueString, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal sumCard);
                            result.CardAmount = sumCard;
                            break;

                        case 1038: // Номер смены
                            // UInt32.Parse throws on bad text. The catch below logs it and
                            // ShiftNumber stays at its default.
                            result.ShiftNumber = UInt32.Parse(itemData.ValueString);
                            break;

                        case 1012: // Дата и время документа
                            // DateTime.Parse uses the current culture, so the same text may be
                            // read differently on differently configured machines.
                            result.FdDate = DateTime.Parse(itemData.ValueString);
                            break;

                        case 1040: // Номер фискального документа
                            result.FdNumber = UInt32.Parse(itemData.ValueString);
                            break;

                        case 1077: // Фискальный признак документа
                            result.FiscalSign = itemData.ValueString;
                            break;

                        case 1215: // Сумма по предоплате
                            decimal.TryParse(itemData.ValueString, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal sumPrepayment);
                            result.PrepaidAmount = sumPrepayment;
                            break;

                        case 1216: // Сумма по постоплате
                            decimal.TryParse(itemData.ValueString, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal sumPostpayment);
                            result.CreditAmount = sumPostpayment;
                            break;

                        case 1217: // Сумма по встречному предоставлению
                            decimal.TryParse(itemData.ValueString, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal sumMeeting);
                            result.OtherAmount = sumMeeting;
                            break;

                        case 1084: // Дополнительный реквизит с данными о команде
                            // The command id sits inside a nested tag collection; a non-nested
                            // value is only logged. FdNumber in the warning may still be 0 if tag
                            // 1040 comes later in the list.
                            if (!(itemData.Value is STLVData tagsCollectionTLV))
                            {
                                logger.Warn($"Ошибка обработки FD {result.FdNumber} - отсутствуют данные о команде");
                                break;
                            }

                            // Within the nested collection, the first tag 1086 carries the
                            // command's Guid as text.
                            var uuid = tagsCollectionTLV.TlvDatas.FirstOrDefault(x => x.Tag == 1086);

                            if (uuid == null)
                            {
                                logger.Warn($"Ошибка обработки FD {result.FdNumber} - отсутствуют данные о команде");
                                break;
                            }

                            // Guid.Parse throws on malformed text, which is caught per tag;
                            // CommandId then stays Guid.Empty and can never match a requested
                            // command.
                            result.CommandId = Guid.Parse(uuid.ValueString);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, $@"Тег рулит - параметры {itemData.Tag}; {itemData.Value}; {itemData.ValueString}");
                }

            return result;
        }


        /// <summary>
        /// Получение системы налогообложения ККМ с кешированием
        /// </summary>
        /// <returns>Вычисленная система СНО ККМ. При ошибках возвращает пустое значение</returns>
        private eTaxationType? GetTaxationType()
        {
            //Закэшировали
            if (taxationType.HasValue)
                return taxationType;

            string errorText = string.Empty;

            // The device is queried only while the cache field is empty.
            ReplyData reply = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.RegistrationParameters, null), false, false, 6));

            // A failed query returns null without caching anything, so the next call asks the
            // device again.
            if (!ValidateResult(reply.Packet, ref errorText))
                return null;

            // Only a successful packet that carries Details fills the cache. Otherwise the field
            // is still empty and null is returned.
            if (reply.Packet.IsSuccess && reply.Details != null)
                taxationType = reply.Details.TaxationType;

            return taxationType;
        }

        #endregion

        #endregion

        #region Реализация IFiscalRegister
        #region Маркировка
        /// <summary>
        /// Проверка марки
        /// </summary>
        /// <param name="markingCodeStr">строка кода маркировки</param>
        /// <param name="errorStr">ошибка проверки</param>
        /// <returns>результат проверки марки</returns>
        private eMarkingCodeOnlineValidationResult ValidateMarkingCode(string markingCodeStr, ref string errorStr)
        {
            logger.Info("Запрашиваем валидацию марки " + markingCodeStr);

            // The first request sends the code with the last argument 0.
            MarkingCodeResponse response = new MarkingCodeResponse(connection.Process(new FormattedTextCommand2(markingCodeStr, 0, 1, 1, 0, 0), false, false, 6));

            // A transport or validation failure returns 0, and errorStr holds the reason.
            if (!ValidateResult(response.Response, ref errorStr))
                return 0;

            // A zero result or CodeNotFound triggers a second request that differs only in its
            // last argument, 1. Its result replaces the first one.
            if (response.OnlineValidationResult == 0 || response.OnlineValidationResult == eMarkingCodeOnlineValidationResult.CodeNotFound)
            {
                response = new MarkingCodeResponse(connection.Process(new FormattedTextCommand2(markingCodeStr, 0, 1, 1, 0, 1), false, false, 6));

                if (!ValidateResult(response.Response, ref errorStr))
                    return 0;
            }

            logger.Debug($"Запрос выполнился {response}");
            // After the second request the returned value can still be 0 or CodeNotFound.
            return response.OnlineValidationResult;
        }
        #endregion
        #endregion
    }
}
