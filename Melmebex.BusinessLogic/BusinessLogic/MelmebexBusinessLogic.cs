/*
 * Owns the application's single fiscal register and bank-processing device, together with the API
 * client, update manager and remote-command worker; Init creates them once and Dispose releases
 * them. Each device is rebuilt by the same sequence: detach this class's handlers from the old
 * instance, dispose it, create a new one from the driver name in settings, start its Init with the
 * settings serialized to JSON, then attach the handlers again. Device events are re-raised as
 * DeviceStateChanged, BankProcessingOperationResult and EmulatorResultReceived, so consumers
 * subscribe here and their subscriptions survive device swaps. Bank operations and reconciliations
 * that carry no CommandId also have their slip printed on the fiscal register on a background
 * task.
 */
namespace Melmebex.BusinessLogic.BusinessLogic
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;

    using Core.Devices.Interfaces;
    using Core.Enums.Devices;
    using Core.Enums.Devices.FiscalRegister;
    using Core.Helpers;
    using Core.Models.Devices;
    using Core.Models.Devices.BankProcessing;
    using Core.Models.Devices.Emulator;
    using Core.Models.Devices.FiscalRegister;
    using Core.WebHelpers;

    using NLog;

    using Melmebex.BusinessLogic.RemoteCommands;
    using Melmebex.FiscalRegister.Emulator;

    /// <summary>
    /// Бизнес-логика обработки заказов
    /// </summary>
    public class MelmebexBusinessLogic : Singleton<MelmebexBusinessLogic>, IDisposable
    {

        #region Events

        /// <summary>
        /// Событие что операция с устройсвом закончилась
        /// </summary>
        public event EventHandler<StateChangedArgs> DeviceStateChanged;

        /// <summary>
        /// Событие что операция завершена с эквайринговым устройством
        /// </summary>
        public event EventHandler<BankProcessingEventArgs> BankProcessingOperationResult;

        /// <summary>
        /// Пришел результат от эмулятора
        /// </summary>
        public event EventHandler<EmulatorEventArgs> EmulatorResultReceived;

        #endregion

        #region Properties

        /// <summary>
        /// Рабочий обработчик удаленных команд
        /// </summary>
        public RemoteCommandWorker RemoteCommandWorker { get; private set; }

        /// <summary>
        /// Обработчик загрузок и обновления файлов
        /// </summary>
        public UpdateManager UpdateManager { get; private set; }

        /// <summary>
        /// Экземпляр ФР
        /// </summary>
        public IFiscalRegister FiscalRegister { get; private set; }

        /// <summary>
        /// Экземпляр процессинга
        /// </summary>
        public IBankProcessing BankProcessing { get; private set; }

        /// <summary>
        /// Экземпляр клиента для обмена по Api
        /// </summary>
        public WebApiClient ApiClient { get; private set; }

        #endregion

        #region Fields

        /// <summary>
        /// Логгер
        /// </summary>
        private static readonly Logger m_Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Флаг что все объекты уже созданы
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Флаг что ресурсы уже освобождены
        /// </summary>
        private bool _disposed;

        #endregion

        #region Public Methods

        /// <summary>
        /// Первоначальная инициализация
        /// Создание экземпляров второстепенных объектов
        /// </summary>
        public void Init()
        {
            // Repeated calls are no-ops. The flag is set only after the last step, so if any step
            // throws it stays false and a later call starts again from creating the API client.
            if (_initialized)
            {
                return;
            }

            m_Logger.Debug("MelmebexBusinessLogic.Init");

            // Connection and token are read from the settings at this moment, and ApiClient is
            // assigned only here.
            ApiClient = new WebApiClient(
                SettingsDataManager.Settings.Connection,
                SettingsDataManager.Settings.Token,
                true,
                true,
                30);

            UpdateManager = new UpdateManager();
            UpdateManager.RunFirstCheck();

            // The bank device is initialised on a background task, while the fiscal register gets
            // true and is initialised on this thread, so Init returns only after the fiscal
            // register's Init has finished.
            UpdateBankProcessing();
            UpdateFiscalRegister(true);

            RemoteCommandWorker = new RemoteCommandWorker();

            // SystemEvents is static and holds this handler, and so this object, until Dispose
            // removes the subscription.
            Microsoft.Win32.SystemEvents.TimeChanged += SystemEvents_TimeChanged;

            _initialized = true;
        }

        /// <summary>
        /// Системное событие
        /// </summary>
        /// <param name="sender">Отправитель события</param>
        /// <param name="e">Аргументы события</param>
        private void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            m_Logger.Debug($"MelmebexBusinessLogic.SystemEvents_TimeChanged {DateTimeOffset.Now}");
            // Dropping the cached culture and local time-zone data makes later DateTimeOffset.Now
            // values and formatting follow the changed system settings; the log lines before and
            // after show the effect.
            CultureInfo.CurrentCulture.ClearCachedData();
            m_Logger.Debug($"MelmebexBusinessLogic.SystemEvents_TimeChanged ClearCachedData {DateTimeOffset.Now}");
        }

        /// <summary>
        /// Обновление фискального регистратора
        /// </summary>
        /// <param name="waitInitialize">Ожидать ли окончания инициализации</param>
        public void UpdateFiscalRegister(bool waitInitialize = false)
        {
            m_Logger.Debug("MelmebexBusinessLogic.UpdateFiscalRegister");

            // The old instance is detached before it is disposed, so events raised during disposal
            // do not reach this class's subscribers. When FiscalRegister is still null, as on the
            // first call from Init, all three calls return at once.
            UpdateDevice(FiscalRegister, false);
            // Without the cast, the more specific IFiscalRegister overload would be chosen, and
            // the StateChanged handler would stay attached to the old instance.
            UpdateDevice((IDevice)FiscalRegister, false);
            // With one argument, this binds to the dispose overload rather than the Init overload,
            // because C# prefers a candidate that needs no default parameter values.
            UpdateDevice(FiscalRegister);

            // An unknown driver name gives null; every UpdateDevice overload returns on null, so
            // the property then stays null and nothing is initialised or subscribed.
            FiscalRegister = GetNewFiscalRegisterInstance(SettingsDataManager.Settings.SelectedFiscalRegister);

            // Missing settings are passed to the device's Init as an empty string, never as null.
            var frSettings = SettingsDataManager.Settings.FiscalRegisterSettings != null
                                 ? SettingsDataManager.Settings.FiscalRegisterSettings.ToJson(false, false, false, true)
                                 : string.Empty;
            UpdateDevice(FiscalRegister, frSettings, waitInitialize);

            // Handlers are attached only after Init has been started on the new instance.
            UpdateDevice((IDevice)FiscalRegister, true);
            UpdateDevice(FiscalRegister, true);
        }

        /// <summary>
        /// Обновление процессингового устройства
        /// </summary>
        public void UpdateBankProcessing()
        {
            // This follows the same detach, dispose, create, init and attach order as the fiscal
            // register; the IBankProcessing overload handles the operation and reconciliation
            // events.
            m_Logger.Debug("MelmebexBusinessLogic.UpdateBankProcessing");

            UpdateDevice(BankProcessing, false);
            UpdateDevice((IDevice)BankProcessing, false);
            UpdateDevice(BankProcessing);

            BankProcessing = GetNewBankProcessingInstance(SettingsDataManager.Settings.SelectedBankProcessing);

            var bpSettings = SettingsDataManager.Settings.BankProcessingSettings != null
                                 ? SettingsDataManager.Settings.BankProcessingSettings.ToJson(false, false, false, true)
                                 : string.Empty;
            // No waitInitialize argument is passed, so the device's Init always runs on a
            // background task and this method returns before it completes.
            UpdateDevice(BankProcessing, bpSettings);

            UpdateDevice((IDevice)BankProcessing, true);
            UpdateDevice(BankProcessing, true);
        }

        /// <summary>
        /// Получить новый экземпляр ФР на основе указанных настроек
        /// </summary>
        /// <param name="name">Название драйвера ФР</param>
        /// <returns>Новый экземпляр ФР</returns>
        public IFiscalRegister GetNewFiscalRegisterInstance(string name)
        {
            // Each call returns a new, uninitialised instance; the caller is responsible for
            // calling Init and for disposing it.
            switch (name)
            {
                case MagicConstants.ShtrihM:
                    {
                        return new Melmebex.FiscalRegister.ShtrihM.ShtrihMFiscalRegister();
                    }

                case MagicConstants.AtolViaService:
                    {
                        return new Melmebex.FiscalRegister.AtolViaService.AtolFiscalRegisterViaService();
                    }

                case MagicConstants.Mercury:
                    {
                        return new Melmebex.FiscalRegister.Mercury.MercuryFiscalRegister();
                    }

                case MagicConstants.VikiPrint:
                    {
                        return new Melmebex.FiscalRegister.VikiPrint.VikiPrintFiscalRegister();
                    }

                // The Emulator constant also appears in the bank-processing switch, so selecting
                // it in both settings gives emulators for both devices.
                case MagicConstants.Emulator:
                    {
                        return new Melmebex.FiscalRegister.Emulator.FiscalRegisterEmulator();
                    }
                // Any unmatched name, null included, reaches this branch.
                default:
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Получить новый экземпляр процессингового устройства 
        /// на основе указанных настроек
        /// </summary>
        /// <param name="name">Название драйвера процессинга</param>
        /// <returns>Новый экземпляр процессинга</returns>
        public IBankProcessing GetNewBankProcessingInstance(string name)
        {
            // This maps a driver name to a new, uninitialised bank-processing instance in the same
            // way as the fiscal register factory.
            switch (name)
            {
                case MagicConstants.InPas:
                    {
                        return new Melmebex.BankProcessing.InPas.InPasWebDualConnector();
                    }

                case MagicConstants.Selnevel:
                    {
                        return new Melmebex.BankProcessing.Selnevel.SelnevelBankProcessing();
                    }
                case MagicConstants.Syvenex:
                    {
                        return new Melmebex.BankProcessing.Syvenex.IngenicoSyvenexBankProcessing();
                    }

                case MagicConstants.UCS:
                    {
                        return new Melmebex.BankProcessing.UCS.UCSBankProcessing();
                    }

                case MagicConstants.PBF:
                    {
                        return new Melmebex.BankProcessing.PBF.PBF_BankProcessing();
                    }

                case MagicConstants.Sberbank:
                    {
                        return new Melmebex.BankProcessing.Sberbank.SberbankProcessing();
                    }

                case MagicConstants.Emulator:
                    {
                        return new Melmebex.BankProcessing.Emulator.BankProcessingEmulator();
                    }
                default:
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Напечатать слип, если присутсвует в аргументах
        /// </summary>
        /// <param name="e">Аргументы завершения операции</param>
        public void PrintBankProcessingSlip(BankProcessingEventArgs e)
        {
            // With no args, no TransactionInfo or an empty slip, nothing is printed and the slip
            // settings are not reset.
            if (string.IsNullOrEmpty(e?.TransactionInfo?.Slip))
            {
                return;
            }

            // The caller does not wait for this task. BankProcessing and FiscalRegister are read
            // when the task runs, so a device swapped in meanwhile is the one used.
            Task.Factory.StartNew(
                () =>
                    {
                        try
                        {
                            m_Logger.Log(
                                string.IsNullOrEmpty(e.TransactionInfo?.Slip) ? LogLevel.Trace : LogLevel.Info,
                                !string.IsNullOrEmpty(e.TransactionInfo?.Slip)
                                    ? $"MelmebexBusinessLogic.PrintBankProcessingSlip" +
                                      $"\nOperationEvent: {e.OperationEvent}" +
                                      $"\nCommandId: {(e.CommandId == null ? string.Empty : $"{e.CommandId:D}")}" +
                                      $"\nSlipLines: {BankProcessing?.Settings?.PrintSlipCount}" +
                                      $"\nFRState: {FiscalRegister?.State}"
                                    : $"MelmebexBusinessLogic.PrintBankProcessingSlip" +
                                      $"\nOperationEvent: {e.OperationEvent}" +
                                      $"\nCommandId: {(e.CommandId == null ? string.Empty : $"{e.CommandId:D}")}");

                            // A missing device or missing settings give a count of 0, which skips
                            // printing.
                            var count = BankProcessing?.Settings?.PrintSlipCount ?? 0;
                            // Printing needs a positive count, a fiscal register in Ready state
                            // and a non-empty slip. For example, with PrintSlipCount 2 but a
                            // register that is not Ready, nothing is printed, yet the settings are
                            // still reset below.
                            if (!(count <= 0) && FiscalRegister?.State == eDeviceStatus.Ready 
                                && !string.IsNullOrEmpty(e.TransactionInfo?.Slip))
                            {
                                var printInfo = new PrintInfo
                                                    {
                                                        Content = e.TransactionInfo.Slip,
                                                        DelayBetweenPrint = BankProcessing.Settings.PrintDelay,
                                                        Font = BankProcessing.Settings.FontType,
                                                        WrapType = eWrapType.NoWrap,
                                                        Cut = true
                                                    };

                                // Enumerable.Repeat yields the same PrintInfo reference N times.
                                // For PrintSlipCount 2, PrintNonFiscal receives one list of two
                                // identical entries, each cut, with the configured delay between
                                // copies.
                                var printInfoSlip = Enumerable.Repeat(printInfo, BankProcessing.Settings.PrintSlipCount).ToList();
                                FiscalRegister.PrintNonFiscal(printInfoSlip);
                            }

                            // The reset runs whether or not anything was printed; if
                            // PrintNonFiscal throws, control jumps to the catch and the reset is
                            // skipped.
                            BankProcessing?.Settings?.SetDefaultPrintSlipSettings();
                        }
                        catch (Exception exception)
                        {
                            m_Logger.Warn(exception, @"MelmebexBusinessLogic.PrintBankProcessingSlip При печати слипа возникло исключение.");
                        }
                    });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Вызвать событие Dispose у устройства и обработать кастомный exception
        /// </summary>
        /// <param name="device">Устройство</param>
        private void UpdateDevice(IDevice device)
        {
            if (device == null)
            {
                return;
            }

            m_Logger.Info(@"MelmebexBusinessLogic.UpdateDevice " + device.Name);
            try
            {
                // A failing Dispose is logged and swallowed, so replacing a device or shutting
                // down goes on past it.
                device.Dispose();
            }
            catch (Exception e)
            {
                m_Logger.Warn(e, @"MelmebexBusinessLogic.UpdateDevice Не удалось удалить устройство " + (device != null ? device.Name : null) + ".");
            }
        }

        /// <summary>
        /// Вызвать событие инициализации у устройства и обработать кастомный exception
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <param name="settings">Настройки устройства</param>
        /// <param name="waitInitialize">Ожидать ли окончания инициализации</param>
        private void UpdateDevice(IDevice device, string settings = null, bool waitInitialize = false)
        {
            if (device == null)
            {
                return;
            }

            // With true, the caller blocks until Init returns and any exception reaches the
            // caller; otherwise Init runs on a task that nothing awaits.
            if (waitInitialize)
            {
                device.Init(true, settings);
            }
            else
            {
                Task.Factory.StartNew(() => device.Init(true, settings));
            }
        }

        /// <summary>
        /// Обновить запись в таблице устройств
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <param name="subscribe">Подписаться на событие изменения состояния на устройстве</param>
        private void UpdateDevice(IDevice device, bool subscribe)
        {
            if (device == null)
            {
                return;
            }

            if (subscribe)
            {
                // The method group binds to the StateChangedArgs overload; += and -= use the same
                // handler so that removal from the old instance finds it.
                device.StateChanged += UpdateDevice;
            }
            else
            {
                device.StateChanged -= UpdateDevice;
            }
        }

        /// <summary>
        /// Обновить запись в таблице устройств банковского процессинга
        /// </summary>
        /// <param name="bp">Устройство банковского процессинга</param>
        /// <param name="subscribe">Подписаться на событие изменения состояния на устройстве</param>
        private void UpdateDevice(IBankProcessing bp, bool subscribe)
        {
            if (bp == null)
            {
                return;
            }

            if (subscribe)
            {
                // OperationChanged results are re-raised on a background task, while
                // reconciliation results go through the BankProcessingEventArgs overload of
                // UpdateDevice and are re-raised on the device's own thread.
                bp.OperationChanged += OnBankProcessingOperationChanged;
                bp.ReconciliationFinish += UpdateDevice;
            }
            else
            {
                bp.OperationChanged -= OnBankProcessingOperationChanged;
                bp.ReconciliationFinish -= UpdateDevice;
            }
        }

        /// <summary>
        /// Обновить запись об эмуляторе ФР
        /// </summary>
        /// <param name="fr">Эммулятор ФР</param>
        /// <param name="subscribe">Подписаться на событие изменения состояния устройства</param>
        private void UpdateDevice(IFiscalRegister fr, bool subscribe)
        {
            if (fr == null)
            {
                return;
            }

            // Only the emulator exposes ReceipPrinted, so for real registers this overload does
            // nothing.
            if (!(fr is FiscalRegisterEmulator device))
            {
                return;
            }

            if (subscribe)
            {
                // The handler binds to the EmulatorEventArgs overload, which passes the result on
                // to OnEmulatorResult.
                device.ReceipPrinted += UpdateDevice;
            }
            else
            {
                device.ReceipPrinted -= UpdateDevice;
            }
        }

        /// <summary>
        /// Подписчик на событие изменения статуса на устройстве
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="args">Параметры события</param>
        private void UpdateDevice(object sender, StateChangedArgs args)
        {
            // The device stays the sender, so subscribers can tell which instance changed state.
            DeviceStateChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Подписчик на событие завершения сверки на эквайринговом устройстве
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="e">Параметры события</param>
        private void UpdateDevice(object sender, BankProcessingEventArgs e)
        {
            // The slip is printed only for results without a CommandId. The event below is raised
            // as soon as the print task has been started, not after printing ends.
            if (!e.CommandId.HasValue)
            {
                PrintBankProcessingSlip(e);
            }

            BankProcessingOperationResult?.Invoke(sender, e);
        }

        /// <summary>
        /// Подписчик на событие завершения работы эквайрингового устройства
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="e">Параметры события</param>
        private void OnBankProcessingOperationChanged(object sender, BankProcessingEventArgs e)
        {
            // This is the same slip rule as for reconciliation, but subscribers run on a
            // thread-pool task, so the device's thread does not wait for them.
            if (!e.CommandId.HasValue)
            {
                PrintBankProcessingSlip(e);
            }

            Task.Factory.StartNew(() => BankProcessingOperationResult?.Invoke(sender, e));
        }

        /// <summary>
        /// Подписчик на событие результата работы эмулятора
        /// </summary>
        /// <param name="sender">Отправитель</param>
        /// <param name="e">Параметры события</param>
        private void UpdateDevice(object sender, EmulatorEventArgs e)
        {
            // The emulator's sender is dropped; EmulatorResultReceived reports this object as the
            // sender.
            OnEmulatorResult(e);
        }

        /// <summary>
        /// Создать событие прихода результата работы эмулятора
        /// </summary>
        /// <param name="e">Аргументы события</param>
        protected virtual void OnEmulatorResult(EmulatorEventArgs e)
        {
            // Derived classes can override this to intercept emulator results; a base call keeps
            // the logging and the event.
            m_Logger.Debug(@"MelmebexBusinessLogic.OnEmulatorResult " + e.Data);
            EmulatorResultReceived?.Invoke(this, e);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Освобождает неуправляемые ресурсы
        /// </summary>
        public void Dispose()
        {
            // The flag is logged before the check, so repeated calls are visible in the log.
            m_Logger.Debug(string.Format("MelmebexBusinessLogic.Dispose {0}", _disposed));
            if (_disposed)
            {
                return;
            }

            // The flag is set before any cleanup, so a second or nested call returns immediately,
            // even if a later step throws.
            _disposed = true;

            Microsoft.Win32.SystemEvents.TimeChanged -= SystemEvents_TimeChanged;

            RemoteCommandWorker?.Dispose();
            UpdateManager?.Dispose();
            ApiClient?.Dispose();

            // The devices are disposed last, through the overload that logs and swallows
            // exceptions; the properties still refer to the disposed instances afterwards.
            UpdateDevice(BankProcessing);
            UpdateDevice(FiscalRegister);
        }

        #endregion
    }
}
