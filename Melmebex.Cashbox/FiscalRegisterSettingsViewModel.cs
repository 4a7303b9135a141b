using NLog;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Cashbox.MVVM.Views;
using Melmebex.Core.Enums;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Подключение и настройка ФР (ConnectFiscalRegisterDialog, FiscalRegisterSettingsDialog):
/// драйвер, параметры подключения, токен и адрес сервера; проверка связи через фабрику бизнес-логики
/// </summary>
internal class FiscalRegisterSettingsViewModel : DialogWindowBase
{
    #region Fields

    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private bool _isEnable = true;
    private string _connectionResult;

    private RelayCommand _pingCommand;
    private RelayCommand _saveCommand;
    private RelayCommand _fiscalizationCommand;
    private RelayCommand _queryRegisterCommand;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Драйверы ФР, которые создаёт бизнес-логика
    /// </summary>
    public string[] FiscalRegisters { get; } =
    {
        MagicConstants.ShtrihM, MagicConstants.AtolViaService, MagicConstants.Mercury, MagicConstants.VikiPrint, MagicConstants.Emulator
    };

    /// <summary>
    /// Выбранный драйвер ФР
    /// </summary>
    public string FiscalRegister { get; set; }

    /// <summary>
    /// Параметры подключения (копия сохранённых, записываются при сохранении)
    /// </summary>
    public FiscalRegisterSettings Settings { get; }

    /// <summary>
    /// Типы подключения, которые различают драйверы ФР (подписи - без псевдонимов enum)
    /// </summary>
    public Dictionary<eConnectionType, string> ConnectionTypes { get; } = new Dictionary<eConnectionType, string>
    {
        { eConnectionType.Com, "COM" }, { eConnectionType.Tcp, "TCP" }, { eConnectionType.Usb, "USB" }, { eConnectionType.Vcom, "VCOM" }
    };

    public IEnumerable<eCOMPort> SerialPorts => Enum.GetValues(typeof(eCOMPort)).Cast<eCOMPort>();

    public IEnumerable<eBaudValues> BaudValues => Enum.GetValues(typeof(eBaudValues)).Cast<eBaudValues>();

    /// <summary>
    /// Токен кассы на сервере
    /// </summary>
    public string Token { get; set; }

    /// <summary>
    /// Адрес сервера
    /// </summary>
    public string Connection { get; set; }

    /// <summary>
    /// Id формы фискализации
    /// </summary>
    public string FormId { get; set; }

    public bool IsEnable
    {
        get => _isEnable;
        set
        {
            _isEnable = value;
            RaisePropertyChanged(nameof(IsEnable));
        }
    }

    /// <summary>
    /// Результат проверки связи или операции
    /// </summary>
    public string ConnectionResult
    {
        get => _connectionResult;
        set
        {
            _connectionResult = value;
            RaisePropertyChanged(nameof(ConnectionResult));
        }
    }

    #endregion Properties

    #region Constructors

    public FiscalRegisterSettingsViewModel()
    {
        var settings = SettingsDataManager.Settings;
        FiscalRegister = string.IsNullOrEmpty(settings.SelectedFiscalRegister) ? FiscalRegisters[0] : settings.SelectedFiscalRegister;
        Settings = settings.FiscalRegisterSettings == null
            ? new FiscalRegisterSettings()
            : settings.FiscalRegisterSettings.ToJson().JsonToObject<FiscalRegisterSettings>();
        Token = settings.Token;
        Connection = settings.Connection;
    }

    #endregion Constructors

    #region Commands

    /// <summary>
    /// Проверка связи: работающий ФР бизнес-логики, если выбран он (Ping(true), как в диалоге банковского терминала);
    /// иначе новый экземпляр выбранного драйвера инициализируется введёнными настройками и освобождается
    /// </summary>
    public RelayCommand PingCommand => _pingCommand ?? (_pingCommand = new RelayCommand(() =>
    {
        _logger.Debug("Проверка подключения ФР " + FiscalRegister);
        IsEnable = false;
        var name = FiscalRegister;
        var json = Settings.ToJson(false, false, false, true);
        Task.Factory.StartNew(() =>
        {
            var running = Singleton<MelmebexBusinessLogic>.Instance.FiscalRegister;
            var device = running != null && name == SettingsDataManager.Settings.SelectedFiscalRegister
                ? running
                : Singleton<MelmebexBusinessLogic>.Instance.GetNewFiscalRegisterInstance(name);
            try
            {
                PollDeviceInfo info = device == running ? device.Ping(true) : device.Init(false, json);
                ConnectionResult = info.Result
                    ? $"Всё ОК: {device.ModelName} № {device.SerialNumber}"
                    : "Не ОК \n" + (string.IsNullOrEmpty(info.Error) ? string.Empty : "Текст ошибки: " + info.Error);
            }
            finally
            {
                if (device != running)
                    device.Dispose();
            }
        }).ContinueWith(t => IsEnable = true);
    }));

    /// <summary>
    /// Сохранение настроек; ФР пересоздаёт MainVM через бизнес-логику
    /// </summary>
    public RelayCommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(() =>
    {
        _logger.Info("Сохранение настроек ФР " + FiscalRegister);
        var settings = SettingsDataManager.Settings;
        settings.SelectedFiscalRegister = FiscalRegister;
        settings.FiscalRegisterSettings = Settings;
        settings.Token = Token;
        settings.Connection = Connection;
        SettingsDataManager.SaveSettings();
        DialogResult = true;
    }));

    /// <summary>
    /// Фискализация подключенного ФР по форме FormId
    /// </summary>
    public RelayCommand FiscalizationCommand => _fiscalizationCommand ?? (_fiscalizationCommand = new RelayCommand(() =>
    {
        _logger.Debug("Фискализация по форме " + FormId);
        var dialogResult = new FiscalizationDialog(
            new FiscalizationViewModel(Singleton<MelmebexBusinessLogic>.Instance.FiscalRegister, FormId)).ShowDialog();
        ConnectionResult = dialogResult == true ? "Фискализация выполнена" : "Фискализация не выполнена";
    }));

    /// <summary>
    /// Проверка регистрации подключенного ФР по форме FormId
    /// </summary>
    public RelayCommand QueryRegisterCommand => _queryRegisterCommand ?? (_queryRegisterCommand = new RelayCommand(() =>
    {
        _logger.Debug("Проверка регистрации по форме " + FormId);
        var dialogResult = new QueryRegisterDialog(
            new QueryRegisterDialogViewModel(Singleton<MelmebexBusinessLogic>.Instance.FiscalRegister, FormId)).ShowDialog();
        ConnectionResult = dialogResult == true ? "Регистрация ККМ подтверждена" : "Регистрация ККМ не подтверждена";
    }));

    #endregion Commands
}
