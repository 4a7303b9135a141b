/*
 * Represents a bank card terminal inside the generic device framework. The constructor sets
 * defaults. Init then loads JSON settings, copies port and baud into fields through
 * ParseLogMessages, resolves the connection file path, and can start the periodic check; it either
 * trusts the stored connection status or pings the terminal. DoCheck, the periodic check hook,
 * pings only when no terminal exchange has happened for mForcedCheckSec seconds. Ping opens a
 * short-lived connection under mSync, as the operations in the other parts do, records the
 * terminal number once, and saves the connection status when it changes.
 */
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Melmebex.BankProcessing.Syvenex
{
    /// <summary>
    /// Устройство для реализации операций по работе с эквайринговыми терминалами для Ингенико (Аркус)
    /// </summary>
    public partial class IngenicoSyvenexBankProcessing : Melmebex.Core.Models.Devices.GenericDevice<Melmebex.Core.Devices.Interfaces.IBankProcessing>, Melmebex.Core.Devices.Interfaces.IBankProcessing, Melmebex.Core.Devices.Interfaces.IDevice, System.IDisposable
    {
        /// <summary>
        /// One NLog logger, named after this class, is shared by all instances.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #region Локальные параметры

        /// <summary>
        /// Имя файла настроек
        /// </summary>
        private string mСonnectionFilePath;

        /// <summary>
        /// Объект синхронизации потоков
        /// </summary>
        private object mSync;

        /// <summary>
        /// Объект "отмена потока"
        /// </summary>
        private CancellationTokenSource mCancel;

        /// <summary>
        /// Серийный номер
        /// </summary>
        private string mSerialNumber;

        /// <summary>
        /// Автоопределение параметров подключения
        /// </summary>
        private bool mAutodetect;

        /// <summary>
        /// COM-порт
        /// </summary>
        private eCOMPort mCOMPort;

        /// <summary>
        /// Скорость обмена
        /// </summary>
        private eBaudValues mBaudValue;

        /// <summary>
        /// Конфигурации подключений USB
        /// </summary>
        private Dictionary<int, int> mUsbConfigs;

        /// <summary>
        /// Флаг состояния процесса взаимодействия с устройством
        /// </summary>
        private bool mInProgress;

        /// <summary>
        /// Параметры устройства
        /// </summary>
        private BankProcessingSettings mСonnectionSettings;

        /// <summary>
        /// Время последней проверки
        /// </summary>
        private DateTime mLastCheckDateTime;

        /// <summary>
        /// Интервал проверки (в сек.)
        /// </summary>
        private int mForcedCheckSec;

        #endregion Локальные параметры

        #region Производные свойства

        /// <summary>
        /// Флаг состояния процесса взаимодействия с устройством
        /// </summary>
        public bool InProgress
        {
            get { return this.mInProgress; }
            private set { this.mInProgress = value; }
        }

        /// <summary>
        /// Параметры устройства
        /// </summary>
        public BankProcessingSettings Settings
        {
            get { return this.mСonnectionSettings; }
            private set { this.mСonnectionSettings = value; }
        }

        /// <summary>
        /// Тип устройства
        /// </summary>
        public override eDeviceType Type
        {
            get { return eDeviceType.BankProcessing; }
        }

        /// <summary>
        /// Наименование устройства
        /// </summary>
        public override string Name
        {
            // The display name comes from the resource store rather than a literal.
            get { return ResourceStore.LookupString(22074); }
        }

        /// <summary>
        /// Тип подключения
        /// </summary>
        public override eConnectionType ConnectionType
        {
            // Always COM here; the USB configurations and autodetect flag are only passed on to
            // each connection.
            get { return eConnectionType.COM; }
        }

        #endregion Производные свойства

        #region Производные события

        /// <summary>
        /// Событие "Изменение операции эквайринга"
        /// </summary>
        public event EventHandler<BankProcessingEventArgs> OperationChanged;

        /// <summary>
        /// Событие "Завершение сверки итогов"
        /// </summary>
        public event EventHandler<BankProcessingEventArgs> ReconciliationFinish;

        #endregion Производные события

        /// <summary>
        /// Конструктор
        /// </summary>
        public IngenicoSyvenexBankProcessing()
        {
            // These defaults hold until Init runs: a relative connect.ini, autodetection on, and
            // an empty USB map.
            this.mСonnectionFilePath = "connect.ini";
            this.mSync = new object();
            this.mAutodetect = true;
            this.mUsbConfigs = new Dictionary<int, int>();
            // Settings is non-null from construction, so code reading Settings.ReconciliationType
            // does not hit null before Init.
            this.mСonnectionSettings = new BankProcessingSettings()
            {
                ConnectionFilePath = this.mСonnectionFilePath
            };
            // Starting the clock at construction means the first DoCheck pings only after a full
            // interval.
            this.mLastCheckDateTime = DateTime.Now;
            // 600 seconds between forced checks; Init also derives CheckPeriod from this value.
            this.mForcedCheckSec = 600;
            IngenicoSyvenexBankProcessing._logger.Debug("Создан сервис аквайринговой системы Ingenico (Syvenex)");
        }

        /// <summary>
        /// Инициализация устройства
        /// </summary>
        /// <param name="startPeriodicPing">Запустить ли циклическую проверку состояния устройства</param>
        /// <param name="jsonSettings">Строка JSON с данными настроек устройства</param>
        public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            IngenicoSyvenexBankProcessing._logger.Debug(string.Format("Инициализация для устройства startPeriodicPing={0}, jsonSettings={1}", (object)startPeriodicPing, (object)(string.IsNullOrEmpty(jsonSettings) ? string.Empty : "|" + jsonSettings)));
            try
            {
                // Without JSON there is nothing to connect with, so the device stays NotInit and
                // IsInitialized is left unset.
                if (string.IsNullOrEmpty(jsonSettings))
                {
                    this.State = eDeviceStatus.NotInit;
                    IngenicoSyvenexBankProcessing._logger.Warn(ResourceStore.LookupString(21757));
                    return new PollDeviceInfo()
                    {
                        Result = false
                    };
                }
                // The JSON replaces the whole settings object, including the constructor's default
                // ConnectionFilePath.
                this.Settings = jsonSettings.JsonToObject<BankProcessingSettings>(false, false, false);
                // Port and baud are copied into fields here. The returned error text is not
                // inspected, but Ping(true) re-runs the same check and reports it.
                this.ParseLogMessages();
                string lastExecutingAssemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // An empty ConnectionFilePath resolves to connect.ini in the folder of the
                // executing assembly; a non-empty one is used as given.
                this.mСonnectionFilePath = string.IsNullOrEmpty(this.Settings.ConnectionFilePath) ? System.IO.Path.Combine(lastExecutingAssemblyPath, "connect.ini") : this.Settings.ConnectionFilePath;
                IngenicoSyvenexBankProcessing._logger.Debug("Загружено: порт={0}, скорость={1}, код={2}", (object)this.mCOMPort, (object)this.mBaudValue, (object)this.mСonnectionFilePath);
                if (startPeriodicPing)
                {
                    // CheckPeriod becomes 600 × 1000 = 600000, the same interval in thousandths of
                    // a second.
                    this.CheckPeriod = this.mForcedCheckSec * 1000;
                    this.RunCheckTask();
                }
                // A stored successful status skips the terminal round trip and reports Ready at
                // once. A later ping in DoCheck updates State if the terminal no longer answers.
                if (this.Settings.LastConnectionStatus)
                {
                    this.State = eDeviceStatus.Ready;
                    this.IsInitialized = true;
                    return new PollDeviceInfo()
                    {
                        Result = true
                    };
                }
                // Otherwise a forced ping re-validates the port setting and queries the terminal.
                // IsInitialized is set even when the ping fails, leaving State NotInit.
                PollDeviceInfo pollDeviceInfo = this.Ping(true);
                this.State = pollDeviceInfo.Result ? eDeviceStatus.Ready : eDeviceStatus.NotInit;
                this.IsInitialized = true;
                this.mLastCheckDateTime = DateTime.Now;
                return pollDeviceInfo;
            }
            catch (Exception ex)
            {
                // Any exception, such as malformed JSON, leaves the device NotInit and returns
                // Result false.
                IngenicoSyvenexBankProcessing._logger.Warn(ex, "Ошибка при инициализации, возможно сломались настройки");
                this.State = eDeviceStatus.NotInit;
            }
            return new PollDeviceInfo()
            {
                Result = false
            };
        }

        /// <summary>
        /// Проверка состояния устройства
        /// </summary>
        protected override void DoCheck()
        {
            IngenicoSyvenexBankProcessing._logger.Trace("Попытка проверить устройство");
            // Skips the ping while the last exchange is recent. With 600 seconds and a last check
            // at T, calls before T+600s return at once, and the first call after that pings.
            // Operations and pings all update mLastCheckDateTime, so a terminal in active use is
            // not polled.
            if (this.mLastCheckDateTime.AddSeconds((double)this.mForcedCheckSec) > DateTime.Now)
                return;
            this.State = this.Ping(false).Result ? eDeviceStatus.Ready : eDeviceStatus.NotInit;
        }

        /// <summary>
        /// Проверка подключения к устройству
        /// </summary>
        /// <param name="forced">Принудительная проверка</param>
        public override PollDeviceInfo Ping(bool forced = false)
        {
            // The lock keeps the status request from overlapping the acquiring report, sale,
            // cancellation and refund, which hold mSync while their connection is open.
            lock (this.mSync)
            {
                bool pingResult = false;
                string error = string.Empty;
                try
                {
                    // Only forced pings re-read port and baud from Settings and show Busy while
                    // checking; periodic pings reuse the fields as they are.
                    if (forced)
                    {
                        error = this.ParseLogMessages();
                        this.State = eDeviceStatus.Busy;
                    }
                    // A bad port setting ends the ping with NotInit and its message, without
                    // opening a connection. For non-forced pings, error is still empty at this
                    // point.
                    if (!string.IsNullOrEmpty(error))
                    {
                        this.State = eDeviceStatus.NotInit;
                        return new PollDeviceInfo()
                        {
                            Result = pingResult,
                            Error = error
                        };
                    }
                    using (BankTerminalConnection syvenex2Wrapper = new BankTerminalConnection(this.mCOMPort, this.mBaudValue, this.mСonnectionFilePath, this.mUsbConfigs, this.mAutodetect, this.Settings.ReconciliationType))
                    {
                        DeviceError result = syvenex2Wrapper.RequestStatus();
                        IngenicoSyvenexBankProcessing._logger.Info(string.Format("Результат выполнения проверки подключения: {0}", (object)result));
                        // The terminal number is taken from the first status reply that carries a
                        // transaction and is kept afterwards; SerialNumber exposes it with a
                        // SerialNumber- prefix.
                        if (syvenex2Wrapper.CurrentTransaction != null && string.IsNullOrEmpty(this.mSerialNumber))
                        {
                            this.mSerialNumber = syvenex2Wrapper.CurrentTransaction.TerminalNo;
                            this.SerialNumber = string.Format("SerialNumber-{0}", (object)this.mSerialNumber);
                        }
                        this.mLastCheckDateTime = DateTime.Now;
                        bool isReady = result.Code == 0;
                        // Settings are saved globally only when the status flips, so steady pings
                        // do not rewrite the store; Init relies on this stored value.
                        if (this.Settings.LastConnectionStatus != isReady)
                        {
                            this.Settings.LastConnectionStatus = isReady;
                            SettingsDataManager.Settings.BankProcessingSettings = this.Settings;
                            SettingsDataManager.SaveSettings();
                        }
                        pingResult = result.Code == 0;
                    }
                }
                catch (Exception ex)
                {
                    IngenicoSyvenexBankProcessing._logger.Warn(ex, "Ошибка при выполнении операции проверки");
                    ulong errorsCount = this.ErrorsCount;
                    this.ErrorsCount = errorsCount + 1UL;
                    error = ex.Message;
                    // Failures also restart the interval, so an absent terminal is retried once
                    // per interval rather than on every DoCheck call.
                    this.mLastCheckDateTime = DateTime.Now;
                    pingResult = false;
                }
                IngenicoSyvenexBankProcessing._logger.Debug("Результат выполнения операции проверки подключения: {0}", pingResult ? (object)"Да" : (object)"Нет");
                // State is set on every path that reaches here, replacing the Busy value set for
                // forced pings.
                this.State = pingResult ? eDeviceStatus.Ready : eDeviceStatus.NotInit;
                return new PollDeviceInfo()
                {
                    Result = pingResult,
                    Error = error
                };
            }
        }

        /// <summary>
        /// Загрузка параметров подключения из настроек: COM-порт и скорость обмена
        /// </summary>
        /// <returns>Текст ошибки настроек (пустая строка - настройки верны)</returns>
        private string ParseLogMessages()
        {
            // Enum.IsDefined rejects a SerialPort value that is not a declared eCOMPort member,
            // such as an out-of-range number from the JSON. The baud rate is copied without a
            // check.
            if (!Enum.IsDefined(typeof(eCOMPort), this.Settings.SerialPort))
                return "Не задан COM-порт терминала";
            this.mCOMPort = this.Settings.SerialPort;
            this.mBaudValue = this.Settings.Baud;
            // An empty string means the settings are usable; Ping treats any non-empty text as the
            // error message.
            return string.Empty;
        }
    }
}
