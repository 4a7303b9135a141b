using System;
using System.Diagnostics;
using System.Linq;
using DrvFRLib;

using Newtonsoft.Json;
using NLog;

using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Resources;


namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        /// <summary>
        /// Проверка КиЗ
        /// </summary>
        /// <param name="stampCode">КиЗ товара</param>
        /// <param name="errorText">Текст ошибки, не пусто, если проверка не выполнена</param>
        /// <returns>Результат проверки</returns>
        private eMarkingCodeOnlineValidationResult ValidateMarkingCodeOnline(string stampCode, ref string errorText)
        {
            logger.Info(SR.FiscalRegister_Message_StampCheckingInfo + stampCode);

            driver.BarCode = stampCode;  //передаваемый ШК
            driver.ItemStatus = 1;   //товар уже выбыл (после выбытия по ШК считывается требуемый сервером статус)
            driver.CheckItemMode = 0;  //ФР осуществляет самостоятельную печать чека

            driver.TLVDataHex = "";       //дополнительные параметры чека при печати выключены

            // проверка КиЗ может вызвать ошибку, если это не валидный код
            if (!InvokeDeviceFunction(driver.FNCheckItemBarcode, ref errorText, false, null))
            {
                return eMarkingCodeOnlineValidationResult.SERVICE_ERROR;
            }

            eMarkingCodeOnlineValidationResult validationResult = (eMarkingCodeOnlineValidationResult)driver.KMServerCheckingStatus;

            logger.Debug(string.Concat(
                string.Format("Проверка КиЗ: {0}, статус: {1} ({2})", stampCode, validationResult, (int)validationResult),
                string.Format(", ItemStatus: {0}", driver.ItemStatus),
                string.Format(", ошибка: {0}", driver.KMServerErrorCode),
                string.Format(", KMServerCheckingStatus: {0}", driver.KMServerCheckingStatus),
                string.Format(", CheckItemLocalResult: {0}", driver.CheckItemLocalResult),
                string.Format(", ItemSaleServerAllowed: {0}", driver.ItemSaleServerAllowed)));

            return validationResult;
        }

        /// <summary>
        /// Дата и время текущего документа
        /// </summary>
        /// <returns>Дата и время или null если нет документа</returns>
        private DateTime? GetStatusDate()
        {
            string errorText = string.Empty;


            if (InvokeDeviceFunction(driver.FNGetStatus, ref errorText, false, null) == false || InvokeDeviceFunction(driver.FNFindDocument, ref errorText, false, null) == false)
            {
                return null;
            }

            // дата последнего документа
            DateTime dateTime = driver.Date;
            return dateTime.Add(driver.Time.TimeOfDay);
        }
        /// <summary>
        /// Дата и время подключенного устройства
        /// </summary>
        /// <returns>Дата и время или null, если не задано</returns>
        private DateTime? GetEcrDateTime()
        {
            string errorText = string.Empty;
            if (InvokeDeviceFunction(driver.GetECRStatus, ref errorText, false, null) == false)
            {
                return null;
            }

            // дата и время устройства
            DateTime dateTime = driver.Date;
            DateTime time = driver.Time;
            return dateTime.Add(time.TimeOfDay);

        }
        /// <summary>
        /// Установить дату и время устр-ва
        /// </summary>
        /// <param name="value">устанавливаемая дата и время</param>
        /// <param name="errorText">текст ошибки, null или empty - нет ошибки</param>
        /// <returns>если false то errorText несет полезную информация о том почему не получилось</returns>
        private bool SetDateAndTime(DateTime value, out string errorText)
        {
            bool result = false;

            try
            {
                logger.Debug("Установка даты " + value);
                errorText = string.Empty;

                bool isSessionOpened = InvokeDeviceFunction(driver.FNGetCurrentSessionParams, ref errorText, false, null);
                if (isSessionOpened)
                {
                    int sessionState = EnsureReadyState() ? (int)eShiftState.EXPIRED : driver.FNSessionState;

                    // дату можно установить только в закрытой смене
                    if ((eShiftState)sessionState != eShiftState.CLOSED)
                    {
                        errorText = SR.FiscalRegister_Error_DateOpetated;
                        result = false;
                        return result;
                    }
                }

                // Установка даты
                driver.Date = value;
                InvokeDeviceFunction(driver.SetDate, ref errorText, false, null);

                // Фиксация даты
                driver.Date = value;
                InvokeDeviceFunction(driver.ConfirmDate, ref errorText, false, null);

                // Установка времени
                driver.Time = value;
                InvokeDeviceFunction(driver.SetTime, ref errorText, false, null);

                result = string.IsNullOrEmpty(errorText);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, SR.Device_ShtrizhM_Error_UnderstandingWithDateTimeOnDevice_Exception);
                result = false;
                errorText = SR.Error_Prefix + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Режим регистрации/перерегистрации
        /// </summary>
        /// <param name="registrationType">тип</param>
        /// <returns>краткое описание</returns>
        private string GetRegistrationTypeName(RegistrationType registrationType)
        {
            switch (registrationType)
            {
                case RegistrationType.Reregistration:
                    return SR.FiscalRegister_Result_Reregistration;
                case RegistrationType.NewFiscalDriveRegistration:
                    return SR.FiscalRegister_Result_NewFiscalStoreRegistration;
            }
            return SR.FiscalRegister_Result_Default;
        }
        /// <summary>
        /// Функция рассоединения с устройством
        /// </summary>
        private void DisconnectDriver()
        {
            string errorText;

            logger.Debug(SR.Device_Message_Disconnection);
            try
            {
                if (driver != null)
                {
                    errorText = string.Empty;
                    InvokeDeviceFunction(driver.Disconnect, ref errorText, false, null);
                    driver = null;
                }
            }
            catch (Exception exception)
            {
                logger.Warn(exception, SR.Device_ShtrizhM_Error_Disconnect_Exception);
            }
            logger.Debug("Отключение от устройства завершено");
        }
        public override void Dispose()
        {
            try
            {

                if (IsDisposed) return;
                // освобождение всех управляемых ресурсов

                receiptsCache?.Dispose();

                DisconnectDriver();

                // освобождение родительских ресурсов
                base.Dispose();
            }
            catch (Exception exception)
            {
                logger.Warn(exception, SR.Device_ShtrizhM_Error_Dispose_Exception);
            }

        }
    }
}
