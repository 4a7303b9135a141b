/*
 * Wraps a fiscal register driver object behind the IFiscalRegister device interface and configures
 * it for a serial or TCP link from JSON settings. Init creates the driver and the receipt cache,
 * deserializes the settings and runs a forced Ping. It may also start a periodic check whose
 * DoCheck calls Ping. Ping, OpenShift and CloseShift do their driver work under lockObject. When
 * Settings.ReleaseConnection is set, each of them reconnects through TryConnect2 first and calls
 * DisconnectDriver in its finally block, so the link is held only for the length of one call.
 * Failures come back as Error text in the result objects, and exceptions are caught rather than
 * passed to the caller.
 */
using DrvFRLib;
using Newtonsoft.Json;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands.Responses;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Melmebex.FiscalRegister.ShtrihM
{
    /// <summary>
    /// Модуль "Штрих-М-ФР"
    /// https://market.yandex.ru/product--fiskalnyi-registrator-shtrikh-m-11-f/13825661/spec
    /// Операционные регистры ККМ:
    ///     Операционный регистр – та или иная ячейка памяти ККМ, в которой хранится информация о налоге, товаре, подразделении
    ///     и тому подобное.
    ///     Для выполнения различных операций с ККМ, таких как регистрации продаж, ввод в ОЗУ ККМ различной информации
    ///     необходимо передать идентификатор соответствующего операционного регистра.
    /// Денежные регистры ККМ:
    ///     Для учета движения денежных средств в ФР предусмотрены четыре денежных регистра (1-4).
    ///     Для регистраций соответствующих сумм с использованием ФР имеется четыре типа операций: приход (1), расход(2),
    ///     возврат прихода(3) и возврат расхода(4).
    /// </summary>
    public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
    {
        #region Private

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Replaced with a new instance whenever Ping runs in forced mode, so callers must not keep
        /// their own reference to it across calls.
        /// </summary>
        private DrvFR driver;
        /// <summary>
        /// Set to true only in Init's COMException branch.
        /// </summary>
        private bool isComFaulted;

        /// <summary>
        /// Assigned to Error and to the returned info when Init catches a COMException.
        /// </summary>
        private static readonly string comErrorMessage;
        private static readonly int ReconnectDelay;
        private static readonly int CutCheckMode;
        /// <summary>
        /// A negative lookahead anchored at the start. It matches any string that does not begin
        /// with "01" followed by 14 digits. For example, "0112345678901234XYZ" does not match,
        /// while "XYZ" does.
        /// </summary>
        private static Regex markingCodePattern = new Regex(@"^(?!01\d{14})");
        /// <summary>
        /// Guards the driver work in Ping, OpenShift and CloseShift, so a periodic Ping cannot
        /// interleave with a shift operation.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Ping reads the device info only while this is still null.
        /// </summary>
        private BaseFiscalRegisterResult lastResult;
        /// <summary>
        /// A new cache is created on every Init call, so anything held from an earlier
        /// initialization is dropped.
        /// </summary>
        private FnReceiptsCache receiptsCache;
        private readonly int[] retryIntervals;
        private Version driverVersion;
        private FiscalRegisterSettings currentSettings;

        /// <summary>
        /// Stays null until Init deserializes the JSON. After that, the other methods read
        /// ReleaseConnection and the connection parameters from it.
        /// </summary>
        public FiscalRegisterSettings Settings
        {
            get { return currentSettings; }
            private set { currentSettings = value; }
        }

        #endregion Private

        #region Overrides

        public override eDeviceType Type { get { return eDeviceType.FISCAL_REGISTER; } }

        public override String Name { get { return ShtrihM_DEVICE_NAME; } }

        /// <summary>
        /// Both flags are advertised; ConfigureConnection picks one of them from
        /// Settings.ConnectionType.
        /// </summary>
        public override eConnectionType ConnectionType { get { return eConnectionType.COM | eConnectionType.TCP; } }

        public override PollDeviceInfo Init(bool startPeriodicPing = true, String jsonSettings = null)
        {
            logger.Debug($"Init: {nameof(startPeriodicPing)} - {startPeriodicPing},{(String.IsNullOrEmpty(jsonSettings) ? String.Empty : $" {nameof(jsonSettings)} - {jsonSettings}")}");
            PollDeviceInfo info;
            try
            {
                receiptsCache = new FnReceiptsCache();
                ModelName = Name;
                driver = new DrvFR();
                // Empty settings leave the device in Error state and return Result false before
                // any ping, and IsInitialized stays unset.
                if (String.IsNullOrEmpty(jsonSettings))
                {
                    State = eDeviceStatus.Error;
                    logger.Warn("jsonSettings is null or empty - load settings from regisry");
                    return new PollDeviceInfo { Result = false };
                }

                Settings = JsonConvert.DeserializeObject<FiscalRegisterSettings>(jsonSettings);

                // A forced ping disposes of the driver created just above, builds a fresh one and
                // connects it with the new settings.
                info = Ping(true);
                logger.Log(info.Result ? LogLevel.Info : LogLevel.Warn, info.Result ? "Устройство готово к работе" : "Устройство не готово к работе");

                // The periodic check runs only when the connection is kept open; with
                // ReleaseConnection the link is dropped right after the initial ping.
                if (startPeriodicPing && !Settings.ReleaseConnection)
                {
                    // периодическая проверка состояния устройства (для обновления сообщения об ошибке при ее возникновении)
                    CheckPeriod = IntConstants.Get(15);
                    RunCheckTask();
                }
                if (Settings.ReleaseConnection)
                    DisconnectDriver();

                // Reached only if nothing above threw an exception.
                IsInitialized = true;
            }
            catch (COMException ex)
            {
                logger.Warn(ex, "Ошибка драйвера штрих-м");
                Error = comErrorMessage;
                State = eDeviceStatus.Error;
                isComFaulted = true;
                info = new PollDeviceInfo { Result = false, Error = comErrorMessage };
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Ошибка во время инициализации");
                State = eDeviceStatus.Error;
                info = new PollDeviceInfo { Result = false };
            }

            return info;
        }

        /// <summary>
        /// Calls the non-forced Ping, which reuses the existing driver instead of rebuilding it.
        /// </summary>
        protected override void DoCheck()
        {
            Ping();
        }

        /// <summary>
        /// Проверяет подключение к фискальному регистратору
        /// Подключает ФР, если связь не установилась
        /// </summary>
        /// <param name="forced">Принудительно ли проверить доступность устройства</param>
        /// <returns>
        /// true - доступно
        /// false - недоступно
        /// </returns>
        public override PollDeviceInfo Ping(bool forced = false)
        {
            logger.Trace($"{nameof(ShtrihMFiscalRegister)}.{nameof(Ping)}()");

            // TryConnect runs inside the lock here, unlike in OpenShift and CloseShift, where it
            // runs before the lock is taken.
            lock (lockObject)
            {
                string description = String.Empty;
                try
                {
                    if (!TryConnect(out string error))
                    {
                        // Result is left at its default, so the caller sees failure together with
                        // the error text.
                        return new PollDeviceInfo { Error = error };
                    }

                    // Forced mode tears down the current connection and reconfigures a brand-new
                    // driver instance from Settings.
                    if (forced)
                    {
                        State = eDeviceStatus.CheckingAvailable;
                        InvokeDeviceFunction(driver.Disconnect, ref description, false, null);
                        driver = null;
                        driver = new DrvFR();
                        ConfigureConnection();
                    }
                    else if (Settings.ReleaseConnection)
                    {
                        if (!TryConnect2(out string error2))
                        {
                            return new PollDeviceInfo { Error = error2 };
                        }
                    }

                    if (driver == null)
                    {
                        return new PollDeviceInfo { Result = false, Error = SHTRIH_M_DRIVER_ERROR };
                    }

                    //отправляем запрос устройству и проверяем ответ
                    if (InvokeDeviceFunction(driver.CheckConnection, ref description, true, null))
                    {
                        //уточняем название устройства, если это не его собственное название
                        UpdateModelName();
                    }
                    else
                    {
                        // On failure, the driver's own description of its last result code becomes
                        // the error.
                        description = driver.ResultCodeDescription;
                    }

                    // Success is judged only by an empty description. For example, if
                    // CheckConnection succeeds and nothing wrote to description, the result is
                    // true and State becomes OK.
                    bool result = String.IsNullOrEmpty(description);
                    if (result)
                    {
                        if (lastResult == null)
                        {
                            ReadDeviceInfo();
                        }
                    }
                    State = result ? eDeviceStatus.OK : eDeviceStatus.Error;
                    return new PollDeviceInfo { Result = result, Error = description };
                }
                catch (Exception ex)
                {
                    return new PollDeviceInfo { Result = false, Error = ex.Message };
                }
                finally
                {
                    // This also runs on the early returns inside try, so a released connection is
                    // closed on every exit path.
                    if (Settings.ReleaseConnection)
                    {
                        DisconnectDriver();
                    }
                }
            }
        }

        #endregion Overrides

        private void ConfigureConnection()
        {
            // Fixed password and protocol values are written before the fields for the chosen
            // connection type. A ConnectionType other than COM or TCP skips those fields and goes
            // straight to Connect.
            driver.Password = 30;
            driver.ProtocolType = 0;
            var connectionType = Settings.ConnectionType;
            if (connectionType == eConnectionType.COM)
            {
                driver.Timeout = IntConstants.Get(17);
                driver.ConnectionType = 0;
                driver.ComNumber = (int)Settings.SerialPort;
                // The configured baud rate goes through ConvertBaudRateToCode before it is
                // assigned to the driver.
                driver.BaudRate = ConvertBaudRateToCode(Settings.Baud);
            }
            else if (connectionType == eConnectionType.TCP)
            {
                driver.Timeout = IntConstants.Get(15);
                driver.ConnectionType = IntConstants.Get(18);
                driver.TCPPort = Settings.Port;
                driver.IPAddress = Settings.IP;
                // Tells the driver to reach the device at IPAddress.
                driver.UseIPAddress = true;
            }

            string error = String.Empty;
            // If the first Connect fails, the code makes one Disconnect and Connect retry. The
            // outcome of that retry is not checked here; a dead link shows up later in Ping's
            // CheckConnection.
            if (!InvokeDeviceFunction(driver.Connect, ref error, false, null))
            {
                InvokeDeviceFunction(driver.Disconnect, ref error, false, null);
                InvokeDeviceFunction(driver.Connect, ref error, false, null);
            }
        }

        //Если нужно определить название устройства из драйвера штрих-м
        private void UpdateModelName()
        {
            // Init sets ModelName to Name, so device metrics are queried only until a different
            // description has been stored from the driver.
            if (ModelName == Name)
            {
                string error = String.Empty;
                if (InvokeDeviceFunction(driver.GetDeviceMetrics, ref error, false, null))
                {
                    ModelName = driver.UDescription;
                }
            }
        }

        #region публичные

        #region Открытие смены

        public FiscalRegisterDocumentResult OpenShift(String cashierName, String cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            logger.Debug($"$Старт открытия смены. {nameof(cashierName)}:{cashierName}, {nameof(cashierInn)}:{cashierInn}, {nameof(print)}:{print}. {(checkTimeDifferenceInfo != null ? $"{nameof(checkTimeDifferenceInfo)}:{checkTimeDifferenceInfo.ToJson(false, false, false, true)}" : String.Empty)}");

            // The connection check runs before the lock is taken; ReleaseConnection reconnection
            // and all device calls happen inside it.
            if (!TryConnect(out string error))
            {
                return new FiscalRegisterDocumentResult { Error = error };
            }

            lock (lockObject)
            {
                FiscalRegisterDocumentResult result;
                try
                {
                    if (Settings.ReleaseConnection)
                    {
                        if (!TryConnect2(out string error2))
                        {
                            result = new CloseShiftResult { Error = error2 };
                            return result;
                        }
                    }

                    string message = String.Empty;


                    // A true return means the clock check blocks the operation, and message
                    // carries the reason. OpenShift passes GetStatusDate and true, whereas
                    // CloseShift passes null and false.
                    if (Helpers.HasDatetimeDifference(GetEcrDateTime, SetDateAndTime, checkTimeDifferenceInfo, out message, GetStatusDate, true))
                    {
                        result = new FiscalRegisterDocumentResult { Error = message };
                        return result;
                    }

                    string error3;
                    // Any pending document must be resolved before a new shift is started.
                    if (!ResolvePendingDocument(out error3))
                    {
                        result = new FiscalRegisterDocumentResult { Error = error3 };
                        return result;
                    }

                    //проверка смены
                    if (InvokeDeviceFunction(driver.FNGetCurrentSessionParams, ref message, false, null))
                    {
                        // When EnsureReadyState returns true, the state is treated as Expired
                        // whatever the device reports. Otherwise the driver's FNSessionState is
                        // cast to eShiftState.
                        var state = EnsureReadyState() ? eShiftState.Expired : (eShiftState)driver.FNSessionState;
                        if (state == eShiftState.Opened)
                        {
                            result = new FiscalRegisterDocumentResult { Error = "Смена уже открыта" };
                            return result;
                        }
                        else if (state == eShiftState.Expired)
                        {
                            result = new FiscalRegisterDocumentResult { Error = "Оборудование сообщает, что 12-часовая смена открыта прошло более 24-х часов. Закройте смену." };
                            return result;
                        }
                    }

                    // WriteDefaultField is called only when printing is not requested, and it runs
                    // before the session is begun.
                    if (!print)
                    {
                        WriteDefaultField(ref message);
                    }

                    // The steps run in this order: begin the session, send the cashier data, then
                    // open the session. Each failure returns the message collected so far.
                    if (!InvokeDeviceFunction(driver.FNBeginOpenSession, ref message, false, null))
                    {
                        result = new FiscalRegisterDocumentResult { Error = message };
                        return result;
                    }

                    if (!SendCustomerContacts(cashierName, cashierInn, ref message))
                    {
                        result = new FiscalRegisterDocumentResult { Error = message };
                        return result;
                    }

                    if (!InvokeDeviceFunction(driver.FNOpenSession, ref message, false, null))
                    {
                        result = new FiscalRegisterDocumentResult { Error = message };
                        return result;
                    }

                    // The result describes the last document, built with whatever message the
                    // earlier steps left behind.
                    result = GetLastDocumentResult(message);

                    UpdateResult(result, false);
                    logger.Info($"ожидаем печать документа в ФР: {result}");
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Ошибка выполнения open shift");
                    result = new FiscalRegisterDocumentResult { Error = $"Ошибка выполнения open shift: {ex.Message}" };
                }
                finally
                {
                    // The connection is released here even after an exception or an early return.
                    if (Settings.ReleaseConnection)
                    {
                        DisconnectDriver();
                    }
                }
                return result;
            }
        }

        #endregion Открытие смены

        #region Завершение смены

        public CloseShiftResult CloseShift(String cashierName, String cashierInn, bool print,
            CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            logger.Debug($"Закрытие смены ККМ {nameof(cashierName)}:{cashierName}, {nameof(cashierInn)}:{cashierInn}, {nameof(print)}:{print},{(checkTimeDifferenceInfo != null ? $" {nameof(checkTimeDifferenceInfo)}:{checkTimeDifferenceInfo.ToJson(false, false, false, true)}" : String.Empty)}");

            if (!TryConnect(out string error))
            {
                return new CloseShiftResult { Error = error };
            }

            lock (lockObject)
            {
                try
                {
                    if (Settings.ReleaseConnection)
                    {
                        if (!TryConnect2(out string error2))
                        {
                            return new CloseShiftResult { Error = error2 };
                        }
                    }
                    string message = String.Empty;


                    // The clock check passes no status-date callback and false, unlike OpenShift.
                    if (Helpers.HasDatetimeDifference(GetEcrDateTime, SetDateAndTime, checkTimeDifferenceInfo, out message, null, false))
                    {
                        return new CloseShiftResult { Error = message };
                    }

                    // CloseShift2 does the actual closing. Because it is called inside the lock
                    // and the try block, the finally block still disconnects a released connection
                    // and its exceptions are turned into an Error result.
                    return CloseShift2(cashierName, cashierInn, print);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Ошибка выполнения close shift");
                    return new CloseShiftResult { Error = $"Ошибка выполнения close shift: {ex.Message}" };
                }
                finally
                {
                    if (Settings.ReleaseConnection)
                    {
                        DisconnectDriver();
                    }
                }
            }
        }

        #endregion Завершение смены

        #endregion публичные
    }
}
