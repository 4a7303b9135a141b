/*
 * Backs a dialog where the user picks a bank payment terminal, tests its connection and saves the
 * choice to application settings. Choosing a name in BankProcessing disposes the previous device
 * and creates a new one through the business logic singleton. PingCommand then either initializes
 * that device or pings it on a background task, and a StateChanged subscription keeps IsConnected
 * in step. ConnectCommand copies the current choices into a fresh settings object, saves it and
 * sets DialogResult to true.
 */
using Newtonsoft.Json;
using NLog;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

/// <summary>
/// Owns the device instance held in SelectedBankProcessing and disposes it when the selection
/// changes or when this object is disposed.
/// </summary>
internal class BankProcessingViewModel : DialogWindowBase, IDisposable
{
    #region Fields

    private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

    private bool _isEnable = true;
    /// <summary>
    /// Names offered for selection; each chosen name is passed unchanged to
    /// GetNewBankProcessingInstance in the BankProcessing setter.
    /// </summary>
    private string[] _bankProcessings = new[] { MagicConstants.InPas, MagicConstants.Selnevel, MagicConstants.Syvenex, MagicConstants.UCS, MagicConstants.PBF, MagicConstants.Sberbank, MagicConstants.Emulator };
    private string _bankProcessing = null;
    private eReconciliationTypes _ingenicoReconciliationType;
    private IBankProcessing _selectedBankProcessing;
    private bool _isConnected = false;
    private string _deviceSettingsPath;
    private bool _deviceSettingsPathChanged;
    private bool _deviceSettingsPathIsVisible;
    private string _connectionResult;
    
    private bool _ingenicoSelected;
    /// <summary>
    /// Starts as true, but the setter does not run for this initializer, so
    /// IngenicoReconciliationType keeps its default enum value until the property is set.
    /// </summary>
    private bool _syvenexNewWaySelected=true;

    private RelayCommand _pingCommand;
    private RelayCommand _connectCommand;
    private RelayCommand _selectSettingsFilePathCommand;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Получает или задает значение, указывающее на возможность выбора настроек.
    /// </summary>
    public bool IsEnable
    {
        get { return _isEnable; }
        set
        {
            _isEnable = value;
            RaisePropertyChanged(nameof(IsEnable));
        }
    }

    /// <summary>
    /// Коллекция возможных платежных систем.
    /// </summary>
    public string[] BankProcessings
    {
        get { return _bankProcessings; }
        set
        {
            _bankProcessings = value;
        }
    }

    /// <summary>
    /// Текущая выбранная платежная система.
    /// </summary>
    public string BankProcessing
    {
        get { return _bankProcessing; }
        set
        {
            _bankProcessing = value;
            // The old device is disposed before the new one replaces it, and DisposeBankProcessing
            // also detaches the state handler, so a discarded device can no longer change
            // IsConnected.
            DisposeBankProcessing(SelectedBankProcessing);
            SelectedBankProcessing = Singleton<MelmebexBusinessLogic>.Instance.GetNewBankProcessingInstance(_bankProcessing);
        }
    }

    public IEnumerable<eReconciliationTypes> IngenicoReconciliationTypes
    {
        // Enum.GetValues returns the members sorted by underlying value, so positions 0 and 1 used
        // by SyvenexNewWaySelected are the two lowest-valued members.
        get { return Enum.GetValues(typeof(eReconciliationTypes)).Cast<eReconciliationTypes>(); }
    }

    public eReconciliationTypes IngenicoReconciliationType
    {
        get { return _ingenicoReconciliationType; }
        set
        {
            _ingenicoReconciliationType = value;
            RaisePropertyChanged(nameof(IngenicoReconciliationType));
        }
    }

    /// <summary>
    /// Выбранное платежное устройство для настройки.
    /// </summary>
    public IBankProcessing SelectedBankProcessing
    {
        get { return _selectedBankProcessing; }
        private set { _selectedBankProcessing = value; }
    }

    /// <summary>
    /// Получает или задает значение, указывающее есть ли подключение или нет на текущий момент.
    /// </summary>
    public bool IsConnected
    {
        get { return _isConnected; }
        set
        {
            _isConnected = value;
            RaisePropertyChanged(nameof(IsConnected));
        }
    }

    /// <summary>
    /// Получает или задает путь до файла настроек выбранного устройства.
    /// </summary>
    public string DeviceSettingsPath
    {
        get { return _deviceSettingsPath; }
        set
        {
            _deviceSettingsPath = value;
            RaisePropertyChanged(nameof(DeviceSettingsPath));
        }
    }

    public bool SettingsPathEnabled
    {
        get { return _deviceSettingsPathChanged; }
        set
        {
            _deviceSettingsPathChanged = value;
        }
    }

    /// <summary>
    /// Получает или задает значение, указывающее видно ли поле со значением пути до файла настроек устройства или нет.
    /// </summary>
    public bool DeviceSettingsPathIsVisible
    {
        get { return _deviceSettingsPathIsVisible; }
        set
        {
            _deviceSettingsPathIsVisible = value;
        }
    }

    /// <summary>
    /// Текущий результат выполнения операции превязки устройства.
    /// </summary>
    public string ConnectionResult
    {
        get { return _connectionResult; }
        set
        {
            _connectionResult = value;
            RaisePropertyChanged(nameof(ConnectionResult));
        }
    }

    public bool IngenicoSelected
    {
        get { return _ingenicoSelected; }
        set
        {
            _ingenicoSelected = value;
        }
    }

    public bool SyvenexNewWaySelected
    {
        get { return _syvenexNewWaySelected; }
        set
        {
            _syvenexNewWaySelected = value;
            // Maps the flag to a reconciliation type. True gives the first enum value and false
            // gives the second. This needs at least two members, or ElementAt throws.
            IngenicoReconciliationType = SyvenexNewWaySelected
                ? IngenicoReconciliationTypes.ElementAt(0)
                : IngenicoReconciliationTypes.ElementAt(1);
            RaisePropertyChanged(nameof(SyvenexNewWaySelected));
        }
    }
    #endregion Properties

    #region Constructors

    public BankProcessingViewModel() : base()
    {
    }

    #endregion Constructors

    #region DelegateCommands

    public RelayCommand PingCommand
    {
        get
        {
            // Created once on first access and cached, so bindings always get the same command
            // instance.
            return _pingCommand ?? (_pingCommand = new RelayCommand(() =>
                {
                    logger.Debug("Проверка подключения устройства");
                    // Disables the settings UI while the check runs. The ContinueWith below turns
                    // it back on whether or not the task faulted.
                    IsEnable = false;
                    // Snapshots the current choices on the calling thread. SoftwareType is set
                    // only when the device name is "IKSIS", and then depends on
                    // SyvenexNewWaySelected; any other device gets null.
                    BankProcessingSettings settings = new BankProcessingSettings()
                    { ConnectionFilePath = DeviceSettingsPath, ReconciliationType = IngenicoReconciliationType,
                        SoftwareType = SelectedBankProcessing.Name=="IKSIS"?(SyvenexNewWaySelected ? Consts.SYVENEX_NEWWAY : Consts.SYVENEX_UNIPAY) : null
                    };
                    // Also writes the path and software type into the device's own Settings, so a
                    // later Ping sees them even though only Init receives the serialized snapshot.
                    SelectedBankProcessing.Settings.ConnectionFilePath = DeviceSettingsPath;
                    SelectedBankProcessing.Settings.SoftwareType = SelectedBankProcessing.Name == "IKSIS" ? (SyvenexNewWaySelected ? Consts.SYVENEX_NEWWAY : Consts.SYVENEX_UNIPAY) : null;
                    Task.Factory.StartNew(() =>
                    {
                        PollDeviceInfo info = null;
                        // On the first check the handler is attached before Init, so state changes
                        // raised during initialization reach IsConnected. Later checks only call
                        // Ping(true).
                        if (!SelectedBankProcessing.IsInitialized)
                        {
                            SelectedBankProcessing.StateChanged += SelectedBankProcessing_StateChanged;
                            info = SelectedBankProcessing.Init(false, settings.ToJson(false, false, false, true));
                        }
                        else
                        {
                            info = SelectedBankProcessing?.Ping(true);
                        }
                        // For example, if info is null the text has no error part. If Result is
                        // false and Error is "timeout", the text is "Не ОК \nТекст ошибки:
                        // timeout".
                        ConnectionResult = info != null && info.Result ? "Всё ОК" : "Не ОК \n" + (string.IsNullOrEmpty(info?.Error) ? string.Empty : "Текст ошибки: " + info.Error);
                    }).ContinueWith(t =>
                    {
                        // Exceptions from Init or Ping surface here. GetBaseException unwraps the
                        // AggregateException so the innermost message is shown.
                        if (t.IsFaulted)
                        {
                            logger.Error(t.Exception, "Ошибка проверки подключения устройства");
                            ConnectionResult = "Не ОК \n" + "Текст ошибки: " + t.Exception.GetBaseException().Message;
                        }
                        IsEnable = true;
                    });
                }));
        }
    }

    public RelayCommand ConnectCommand
    {
        get
        {
            return _connectCommand ?? (_connectCommand = new RelayCommand(() =>
                {
                    logger.Info("Нажатие на 'Закрыть'");
                    // Replaces the stored settings object entirely. Any field not assigned below
                    // keeps the new object's default rather than the previously saved value.
                    SettingsDataManager.Settings.BankProcessingSettings = new BankProcessingSettings();
                    if (SelectedBankProcessing != null)
                    {
                        SettingsDataManager.Settings.BankProcessingSettings.SoftwareType=SelectedBankProcessing.Name=="IKSIS"?(SyvenexNewWaySelected ? Consts.SYVENEX_NEWWAY : Consts.SYVENEX_UNIPAY) : null;
                        SettingsDataManager.Settings.BankProcessingSettings.TerminalId = SelectedBankProcessing.Settings.TerminalId;
                        // Records true only if the device is Ready at the moment of saving, not
                        // whether an earlier check succeeded.
                        SettingsDataManager.Settings.BankProcessingSettings.LastConnectionStatus = SelectedBankProcessing.State == eDeviceStatus.Ready;
                        // Bit test on the connection type flags. The path is stored only when the
                        // connected bit is set; otherwise ConnectionFilePath stays at its default.
                        if ((SelectedBankProcessing.ConnectionType & eConnectionType.connected) != 0)
                        {
                            SettingsDataManager.Settings.BankProcessingSettings.ConnectionFilePath = DeviceSettingsPath;
                        }
                    }
                    SettingsDataManager.Settings.BankProcessingSettings.ReconciliationType = IngenicoReconciliationType;
                    // Stores null when no device was ever selected, while the reconciliation type
                    // above is saved in either case.
                    SettingsDataManager.Settings.SelectedBankProcessing = _selectedBankProcessing?.Name;
                    SettingsDataManager.SaveSettings();
                    DialogResult = true;
                }));
        }
    }

    public RelayCommand SelectSettingsFilePathCommand
    {
        get
        {
            return _selectSettingsFilePathCommand ?? (_selectSettingsFilePathCommand = new RelayCommand((o) =>
            {
                logger.Info("Нажатие на 'Выбор пути к файлу настроек устройства'");
                OpenFileDialog ofd = new OpenFileDialog();
                var fileDialogResult = ofd.ShowDialog();
                // ShowDialog returns a nullable bool. Cancel or close gives false or null, which
                // leaves the previous path unchanged.
                if (fileDialogResult == true)
                {
                    DeviceSettingsPath = ofd.FileName;
                    logger.Info("Выбран путь к файлу: '" + DeviceSettingsPath);
                }
            }, null));
        }
    }

    private void SelectedBankProcessing_StateChanged(object sender, StateChangedArgs e)
    {
        logger.Debug(string.Format("Получено событие об изменении состояния у устройства {0}. Старое состояние {1}, новое состояние {2}", sender?.GetType().Name, e.OldState, e.NewState));
        // Runs on whatever thread the device raises the event from. IsConnected is true only for
        // Ready, so every other state shows as disconnected.
        IsConnected = e.NewState == eDeviceStatus.Ready;
        // Raises a change notification for the reconciliation type without changing it, so
        // bindings re-read the value after each device state change.
        RaisePropertyChanged(nameof(IngenicoReconciliationType));
    }

    #endregion DelegateCommands

    #region Methods

    /// <summary>
    /// Отвязка всего мусора
    /// </summary>
    private void DisposeBankProcessing(IBankProcessing bankProcessing)
    {
        if (bankProcessing == null)
            return;
        // The handler is removed before Dispose so the device holds no reference back to this view
        // model.
        bankProcessing.StateChanged -= SelectedBankProcessing_StateChanged;
        bankProcessing.Dispose();
    }

    #endregion Methods

    #region IDisposable Integration

    /// <summary>
    /// Высвобождает связанные с этим элементом ресурсы.
    /// </summary>
    public void Dispose()
    {
        // Disposes only the current device. Earlier selections were already disposed when
        // BankProcessing replaced them.
        SelectedBankProcessing?.Dispose();
    }

    #endregion
}
