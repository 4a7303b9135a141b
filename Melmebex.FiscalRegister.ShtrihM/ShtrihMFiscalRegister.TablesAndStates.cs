using System;
using System.Data;
using System.Text;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.ShtrihM.Enums;
using Newtonsoft.Json;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using DrvFRLib;

namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        #region Работа с таблицами

        /// <summary>
        /// Чтение значения ячейки таблицы
        /// </summary>
        /// <param name="table">Номер таблицы с которой идет работа, начинается с 1</param>
        /// <param name="row">Номер строки с которой идет работа, начинается с 1</param>
        /// <param name="field">Номер поля с которым идет работа, начинается с 0</param>
        /// <returns>Значение ячейки в формате строка</returns>
        private string ReadFieldString(
            int table,
            int row,
            int field)
        {
            logger.Debug(string.Format("Чтение из таблицы {0}, строка {1}, поле {2}", table, row, field));

            string result = string.Empty;
            driver.TableNumber = table;
            driver.RowNumber = row;
            driver.FieldNumber = field;

            if (InvokeDeviceFunction(driver.ReadTable, ref result, false, null))
            {
                return driver.ValueOfFieldString;
            }
            return String.Empty;
        }

        /// <summary>
        /// Запрос типа поля таблицы
        /// </summary>
        /// <param name="tableNo">Номер таблицы с которой идет работа, начинается с 1</param>
        /// <param name="rowNo">Номер строки с которой идет работа, начинается с 1</param>
        /// <param name="fieldNo">Номер поля с которым идет работа, начинается с 0</param>
        /// <returns>True - строковое поле; false - числовое</returns>
        private bool ReadFieldType(
            int tableNo,
            int rowNo,
            int fieldNo)
        {
            driver.TableNumber = tableNo;                 // Номер таблицы
            driver.RowNumber = rowNo;                     // Номер строки
            driver.FieldNumber = fieldNo;                 // Номер поля
            driver.GetFieldStruct();                      // Запрос структуры поля

            return driver.FieldType;
        }

        /// <summary>
        /// Запись значения ячейки таблицы
        /// </summary>
        /// <param name="tableNo">Номер таблицы с которой идет работа, начинается с 1</param>
        /// <param name="rowNo">Номер строки с которой идет работа, начинается с 1</param>
        /// <param name="fieldNo">Номер поля с которым идет работа, начинается с 0</param>
        /// <param name="newValueStr">Новое значение ячейки в формате строка</param>
        /// <param name="errorMessage">Сообщение об ошибке</param>
        /// <returns>True-успешно; false-fail</returns>
        private bool WriteFieldValue(
            int tableNo,
            int rowNo,
            int fieldNo,
            string newValueStr,
            ref string errorMessage)
        {
            logger.Debug(string.Format("WriteToTable Table:{0}, Row:{1}, Field:{2}, Value:{3}",
                tableNo, rowNo, fieldNo, newValueStr));

            bool result = ReadFieldType(tableNo, rowNo, fieldNo);

            logger.Debug(string.Format(ResourceStringLoader.GetString(3367), fieldNo,
                result ? ResourceStringLoader.GetString(3341) : ResourceStringLoader.GetString(3345)));

            driver.FieldNumber = fieldNo;                 // Номер поля
            driver.RowNumber = rowNo;                     // Номер строки
            driver.TableNumber = tableNo;                 // Номер таблицы

            if (result)
            {
                driver.ValueOfFieldString = newValueStr;  // Новое значение ячейки в строковом формате
            }
            else
            {
                int newValueInt;
                if (int.TryParse(newValueStr, out newValueInt))
                {
                    driver.ValueOfFieldInteger = newValueInt;
                }
                else
                {
                    errorMessage = "Невозможно преобразовать " + newValueStr + " в число! Попробуйте записать параметр как строку.";
                    logger.Warn("Невозможно преобразовать " + newValueStr + " в число! Попробуйте записать параметр как строку.");
                    return false;
                }
            }

            result = InvokeDeviceFunction(driver.WriteTable, ref errorMessage, false, null);

            if (!result)
            {
                errorMessage += "Параметр:" + tableNo + ", " + rowNo + ", " + fieldNo + ", " + newValueStr;
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Запись состава чека на ЭКЛЗ
        /// </summary>
        /// <param name="errorMessage">Сообщение об ошибке</param>
        private void WriteDefaultField(ref string errorMessage)
        {
            logger.Debug("Запись состав чека на ЭКЛЗ");
            WriteFieldValue(13, 1, 27, ResourceStringLoader.GetString(3795), ref errorMessage);
        }

        /// <summary>
        /// Предварительная проверка статуса
        /// </summary>
        /// <returns></returns>
        private bool EnsureReadyState()
        {
            var ECRStatus = GetEcrModes();
            string errorDescription = String.Empty;
            readyStateError = null;

            if (ECRStatus.Item1 == eMode.ShiftExpired)
            {
                return true;
            }

            if (!InvokeDeviceFunction(driver.GetECRStatus, ref errorDescription, false, null))
            {
                logger.Warn("Нет связи с ФР: " + errorDescription);
                readyStateError = "Нет связи с ФР: " + errorDescription;
                return false;
            }
            return (driver.IsFM24HoursOver);
        }

        /// <summary>
        /// Ошибка связи при последней проверке статуса
        /// </summary>
        private string readyStateError;

        /// <summary>
        /// Коды режима и подрежима ККМ
        /// </summary>
        /// <returns></returns>
        private Tuple<eMode, eAdvancedMode> GetEcrModes()
        {
            driver.GetShortECRStatus();
            return new Tuple<eMode, eAdvancedMode>((eMode)driver.ECRMode, (eAdvancedMode)driver.ECRAdvancedMode);
        }

        /// <summary>
        /// Предварительная обработка ошибочного состояния
        /// </summary>
        /// <returns></returns>
        private bool ResolvePendingDocument(out string errorDescription)
        {
            var ECRStatus = GetEcrModes();

            eFnCurrentDocument FNDocType;

            logger.Debug(string.Format("Режим: {0} - Подрежим: {1}", ECRStatus.Item1, ECRStatus.Item2));

            errorDescription = string.Empty;

            if (ECRStatus.Item1 == eMode.DataOutput)
            {
                ReadFiscalDocument(ref errorDescription);
                ECRStatus = GetEcrModes();
            }

            if (ECRStatus.Item2 == eAdvancedMode.ReopenMode)
            {
                WaitUntilReady(60);
                ECRStatus = GetEcrModes();
            }

            // Допечатывание чека
            if (ECRStatus.Item2 == eAdvancedMode.ContinuePrintMode)
            {
                logger.Debug("Допечатывание чека");
                if (!InvokeDeviceFunction(driver.ContinuePrint, ref errorDescription, false, null))
                {
                    errorDescription = "Ошибка продолжения печати: " + errorDescription;
                    return false;
                }
                WaitUntilReady(15);

                ECRStatus = GetEcrModes();
                logger.Debug(string.Format(ResourceStringLoader.GetString(3971), ECRStatus.Item1, ECRStatus.Item2));

                if (ECRStatus.Item1 == eMode.RegistrationWithOpenDoc)
                {
                    if (!TryCancelCheck(ref errorDescription))
                    {
                        return false;
                    }
                }
                else if (!InvokeDeviceFunction(driver.CutCheck, ref errorDescription, false, new[] { CutCheckMode }))
                {
                    errorDescription = "Ошибка отрезки чека: " + errorDescription;
                    return false;
                }

                ECRStatus = GetEcrModes();
                logger.Debug(string.Format(ResourceStringLoader.GetString(3958), ECRStatus.Item1, ECRStatus.Item2));
            }

            // Запрос статуса фискального накопителя
            driver.FNGetStatus();
            FNDocType = (eFnCurrentDocument)driver.FNCurrentDocument;

            logger.Debug(string.Format("Тип открытого документа: {0}", FNDocType));

            // Отмена документа по необходимости
            if (FNDocType != eFnCurrentDocument.NONE)
            {
                if (!TryCancelFiscalDocument(ref errorDescription))
                {
                    return false;
                }
            }

            if (ECRStatus.Item1 == eMode.RegistrationWithOpenDoc && ECRStatus.Item2 != eAdvancedMode.ReopenMode)
            {
                if (!TryCancelCheck(ref errorDescription))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Отмена чека
        /// </summary>
        /// <returns>Результат выполнения</returns>
        private bool TryCancelCheck(ref string error)
        {
            logger.Debug(string.Format("Отмена чека"));
            if (!InvokeDeviceFunction(driver.CancelCheck, ref error, false, null))
            {
                error = "Не смог закрыть чек: " + error;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Отмена фискального документа
        /// </summary>
        /// <returns>Результат выполнения</returns>
        private bool TryCancelFiscalDocument(ref string error)
        {
            logger.Debug(string.Format("Отмена фискального документа"));
            if (!InvokeDeviceFunction(driver.FNCancelDocument, ref error, false, null))
            {
                error = "Не смог закрыть чек: " + error;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Добавить тег
        /// </summary>
        /// <param name="tagNo">Код тега</param>
        /// <param name="tagValue">Значение тега</param>
        /// <param name="errorDescription">Сообщение об ошибке</param>
        private void AddTagRecord(int tagNo, string tagValue, ref string errorDescription)
        {
            if (string.IsNullOrEmpty(tagValue))
            {
                return;
            }

            logger.Debug(string.Format("Передача тега {0}, значение {1}.", tagNo, tagValue));
            driver.TagType = 1;
            driver.TagNumber = tagNo;
            driver.TagValueStr = tagValue;
            InvokeDeviceFunction(driver.FNAddTag, ref errorDescription, false, null);
        }

        /// <summary>
        /// Перевод тнп с константного типа в целочисленный
        /// </summary>
        /// <param name="source">Тнп типа константы</param>
        /// <returns>Тнп в целочисленном формате</returns>
        private int MapTaxType(eTaxType source)
        {
            switch (source)
            {
                case eTaxType.Common:
                case eTaxType.OnlyUTII:
                    return 0;
                case eTaxType.OnlyENVD: // Только Энвд
                    return 1;
                case eTaxType.Simplyfied: // Упрощённая - доходы
                    return 2;
                case eTaxType.OnlyEsx: // Только ЕСХ
                    return 3;
                case eTaxType.SimplyOrPatent:
                    return 4;
                case eTaxType.OnlyPatent:
                    return 5;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Перевод типа документа в совместимый с драйвером
        /// </summary>
        /// <param name="system"></param>
        /// <returns></returns>
        private int MapReceiptType(eReceiptType system)
        {
            switch (system)
            {
                case eReceiptType.cashIncome:
                case eReceiptType.cashlessIncome:
                    return 0;
                case eReceiptType.cashWithdraw:
                case eReceiptType.cashlessWithdraw:
                    return 2;
                case eReceiptType.income:
                case eReceiptType.incomeCorrection:
                    return 1;
                case eReceiptType.withdraw:
                case eReceiptType.withdrawCorrection:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Перевод типа документа в совместимый с драйвером
        /// </summary>
        /// <param name="system"></param>
        /// <returns></returns>
        private int MapReceiptTypeAlternate(eReceiptType system)
        {
            switch (system)
            {
                case eReceiptType.cashIncome:
                case eReceiptType.cashlessIncome:
                    return 1;
                case eReceiptType.cashWithdraw:
                case eReceiptType.cashlessWithdraw:
                    return 2;
                case eReceiptType.income:
                case eReceiptType.incomeCorrection:
                    return 3;
                case eReceiptType.withdraw:
                case eReceiptType.withdrawCorrection:
                    return 4;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Преобразование значения в целое число
        /// </summary>
        /// <param name="source">Исходное значение</param>
        /// <param name="value">Результат преобразования</param>
        /// <returns>Результат выполнения</returns>
        private bool TryConvertToInt(object source, out int value)
        {
            bool result;
            try
            {
                value = Convert.ToInt32(source);
                result = true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, string.Format(ResourceStringLoader.GetString(85), source));
                result = false;
                value = 0;
            }
            return result;
        }

        /// <summary>
        /// Закрытие смены по необходимости
        /// </summary>
        /// <returns>Результат выполнения</returns>
        private bool CloseShift3(string cashierName, string cashierInn, bool printReport, out string errorDescription)
        {
            errorDescription = string.Empty;

            if (EnsureReadyState())
            {
                CloseShiftResult result = CloseShift2(cashierName, cashierInn, printReport);
                if (result == null || !result.Success)
                {
                    errorDescription = ResourceStringLoader.GetString(412) + (result != null ? result.Error : null);
                    return false;
                }
                WaitUntilReady(15);
            }
            else if (readyStateError != null)
            {
                errorDescription = readyStateError;
                return false;
            }
            return true;
        }
    }
}
