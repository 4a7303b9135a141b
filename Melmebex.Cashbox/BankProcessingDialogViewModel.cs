/*
 * Backs a dialog for configuring and testing the bank processing device, which it takes from the
 * business logic singleton. The constructor subscribes to the device's OperationChanged and
 * ReconciliationFinish events. The handlers write to the on-screen Logs only after a test command
 * has set _logging, and they re-enable the test button. Save, Disable and Close each update stored
 * or live settings, then set IsConfirmed and DialogResult. Lines reach Logs through the WPF
 * dispatcher because Ping runs on a background task. Dispose detaches both event handlers from the
 * device.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using NLog;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;

#endregion

/// <inheritdoc />
/// <summary>
/// Bank processing dialog view model
/// </summary>
internal class PageProcessor : DialogWindowBase, IDisposable
{
    #region Fields

    /// <summary>
    /// Set once in the constructor and used by every command; the constructor dereferences it
    /// directly, so it requires BankProcessing to be non-null.
    /// </summary>
    private IBankProcessing _device;

    private IFiscalRegister _fiscalRegister;

    /// <summary>
    /// Set to true by each of the three commands that end the dialog, always just before
    /// DialogResult.
    /// </summary>
    private bool _isConfirmed;

    private static Logger _log = LogManager.GetCurrentClassLogger();

    //log device operation events
    private bool _logging;

    //Test commands
    private List<string> _testCommands;

    //selected command
    private string _selectedTestCommand;

    //return is enabled
    private bool _isEnabled;

    private double _amount;

    private string _statusMessage;

    private string _errorMessage;

    private string _description;

    //Size of the receipt to be printed
    private eSlipWidth _selectedSlipWidth;

    //log lines
    private ObservableCollection<string> _logs;

    //Font Indentificator
    private uint _selectedFont;

    //disable command
    private RelayCommand _disableCommand;

    //close command
    private RelayCommand _closeWindowCommand;

    //test command
    private RelayCommand _testCommand;

    //save command
    private RelayCommand _saveCommand;
    #endregion

    #region Properties

    /// <summary>
    /// Is Confirmed
    /// </summary>
    public bool IsConfirmed
    {
        get => _isConfirmed;
        // Unlike the other settable properties here, this setter raises no change notification.
        set
        {
            _isConfirmed = value;
        }
    }

    /// <summary>
    /// Test test command
    /// </summary>
    public List<string> TestCommands
    {
        get { return _testCommands; }
        set { _testCommands = value; }
    }

    /// <summary>
    /// Test selected command
    /// </summary>
    public string SelectedTestCommand
    {
        get { return _selectedTestCommand; }
        set
        {
            _selectedTestCommand = value;
            RaisePropertyChanged(nameof(SelectedTestCommand));
        }
    }

    /// <summary>
    /// Is Test operation button Enabled
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Turned off when a test command starts, and turned back on by Test or by one of the
            // device event handlers.
            _isEnabled = value;
            RaisePropertyChanged(nameof(IsEnabled));
        }
    }

    /// <summary>
    /// Amount
    /// </summary>
    public double Amount
    {
        get => _amount;
        set
        {
            _amount = value;
            RaisePropertyChanged(nameof(Amount));
        }
    }

    /// <summary>
    /// Status message
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            RaisePropertyChanged(nameof(StatusMessage));
        }
    }

    /// <summary>
    /// Error message
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            _errorMessage = value;
            RaisePropertyChanged(nameof(ErrorMessage));
        }
    }

    /// <summary>
    /// Description
    /// </summary>
    public string Description
    {
        get => _description;
        set
        {
            _description = value;
            RaisePropertyChanged(nameof(Description));
        }
    }

    /// <summary>
    /// Available slip widths
    /// </summary>
    public List<eSlipWidth> AvailableSlipWidths => Enum.GetValues(typeof(eSlipWidth)).Cast<eSlipWidth>().ToList();
    /// <summary>
    /// Selected Slip Size
    /// </summary>
    public eSlipWidth SelectedSlipWidth
    {
        get { return _selectedSlipWidth; }
        set
        {
            _selectedSlipWidth = value;
            RaisePropertyChanged(nameof(SelectedSlipWidth));
        }
    }

    /// <summary>
    /// Logs
    /// </summary>
    public ObservableCollection<string> Logs
    {
        get { return _logs; }
        set
        {
            _logs = value;
            RaisePropertyChanged(nameof(Logs));
        }
    }

    /// <summary>
    /// Font List
    /// </summary>
    public List<uint> FontTypes
    {
        get
        {
            // A new list is built on every get, holding the ten eFont values F01 to F10 as uint so
            // that they compare directly with SelectedFont.
            return new List<uint>
            {
                (uint) eFont.F01,
                (uint) eFont.F02,
                (uint) eFont.F03,
                (uint) eFont.F04,
                (uint) eFont.F05,
                (uint) eFont.F06,
                (uint) eFont.F07,
                (uint) eFont.F08,
                (uint) eFont.F09,
                (uint) eFont.F10,
            };
        }
    }
    /// <summary>
    /// Selected Font
    /// </summary>
    public uint SelectedFont
    {
        get { return _selectedFont; }
        set
        {
            _selectedFont = value;
            // The font is written straight into the live device settings, so SaveCommandExecute
            // later persists it. When the device has no Settings, only the local selection
            // changes.
            if (_device?.Settings != null)
            {
                _device.Settings.FontType = _selectedFont;
            }
            RaisePropertyChanged(nameof(SelectedFont));
        }
    }

    /// <summary>
    /// Disable command
    /// </summary>
    public RelayCommand DisableCommand => _disableCommand ?? (_disableCommand = new RelayCommand(DisableCommandExecute));

    /// <summary>
    /// Close Window Command
    /// </summary>
    public RelayCommand CloseWindowCommand => _closeWindowCommand ?? (_closeWindowCommand = new RelayCommand(CloseWindowCommandExecute));

    /// <summary>
    /// Test Command
    /// </summary>
    public RelayCommand TestCommand => _testCommand ?? (_testCommand = new RelayCommand(TestCommandExecute));

    /// <summary>
    /// Save Command
    /// </summary>
    public RelayCommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(SaveCommandExecute));

    #endregion

    #region Constructors

    /// <summary>
    /// Settings of the connected bank processing device
    /// </summary>
    public PageProcessor()
    {
        // The device comes from the shared business logic instance, so the subscriptions below tie
        // this view model to an object that outlives the dialog.
        _device = Singleton<MelmebexBusinessLogic>.Instance.BankProcessing;
        Logs = new ObservableCollection<string>();
        TestCommands = new List<string> { "Ping", "AcquiringReport" };
        // Defaults to "Ping", the first entry of the list above.
        SelectedTestCommand = TestCommands[0];
        IsEnabled = true;
        // Assigns the field rather than the property, so nothing is written back to the device.
        // Falls back to F01 when the device has no Settings.
        _selectedFont = _device.Settings?.FontType ?? (uint)eFont.F01;
        // Paired with the unsubscriptions in Dispose.
        _device.OperationChanged += BankOnOperationChanged;
        _device.ReconciliationFinish += FiscalOnOperationChanged;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Test command execute
    /// </summary>
    private void TestCommandExecute()
    {
        _log.Debug("COMMAND - " + SelectedTestCommand);
        // The case strings must match the TestCommands entries exactly; any other selection does
        // nothing.
        switch (SelectedTestCommand)
        {
            case "Ping":
                Logging("Ping", true);
                // Set after the first Logging call. From then on the event handlers add device
                // events to Logs instead of only writing to NLog.
                _logging = true;
                IsEnabled = false;
                // Runs Test on a thread pool task so the UI thread is not held while Ping waits.
                // Test re-enables the button when it returns.
                System.Threading.Tasks.Task.Factory.StartNew(Test);
                break;
            case "AcquiringReport":
                Logging("AcquiringReport", true);
                _logging = true;
                IsEnabled = false;
                // Called on the current thread. The button is re-enabled later by an
                // AcquiringReport event in BankOnOperationChanged or by a ReconciliationFinish
                // event.
                _device.AcquiringReport(eAcquiringReportType.Full);
                break;
        }
    }

    /// <summary>
    /// Save command execute
    /// </summary>
    private void SaveCommandExecute()
    {
        _log.Info("SaveCommandExecute");
        // Serializes the device settings to JSON and reads them back as BankProcessingSettings,
        // replacing the stored settings before SaveSettings persists them.
        SettingsDataManager.Settings.BankProcessingSettings = _device.Settings.ToJson().JsonToObject<BankProcessingSettings>();
        SettingsDataManager.SaveSettings();
        IsConfirmed = true;
        // DialogWindowBase raises a change notification for DialogResult.
        DialogResult = true;
    }

    /// <summary>
    /// Disable Command Execute
    /// </summary>
    private void DisableCommandExecute()
    {
        _log.Info("DisableCommandExecute");
        // Clears both the selected device and its settings and saves them before the device is
        // disposed. The event handlers stay attached until this object's Dispose runs.
        SettingsDataManager.Settings.SelectedBankProcessing = string.Empty;
        SettingsDataManager.Settings.BankProcessingSettings = null;
        SettingsDataManager.SaveSettings();
        if (_device != null)
        {
            _device.Dispose();
        }
        IsConfirmed = true;
        DialogResult = true;
    }

    /// <summary>
    /// Close Window Command Execute
    /// </summary>
    private void CloseWindowCommandExecute()
    {
        _log.Debug("CloseWindowCommandExecute started");
        // Copies the last saved values back onto the live device settings, undoing changes made in
        // the dialog, such as a font written by SelectedFont. When nothing has been saved, the
        // device keeps whatever was edited.
        if (SettingsDataManager.Settings.BankProcessingSettings != null)
        {
            _device.Settings.Baud = SettingsDataManager.Settings.BankProcessingSettings.Baud;
            _device.Settings.ConnectionFilePath = SettingsDataManager.Settings.BankProcessingSettings.ConnectionFilePath;
            _device.Settings.ConnectionType = SettingsDataManager.Settings.BankProcessingSettings.ConnectionType;
            _device.Settings.FontType = SettingsDataManager.Settings.BankProcessingSettings.FontType;
            _device.Settings.IP = SettingsDataManager.Settings.BankProcessingSettings.IP;
            _device.Settings.Port = SettingsDataManager.Settings.BankProcessingSettings.Port;
            _device.Settings.SerialPort = SettingsDataManager.Settings.BankProcessingSettings.SerialPort;
            _device.Settings.TerminalId = SettingsDataManager.Settings.BankProcessingSettings.TerminalId;
            _device.Settings.LastConnectionStatus = SettingsDataManager.Settings.BankProcessingSettings.LastConnectionStatus;
        }
        IsConfirmed = true;
        DialogResult = true;
    }

    /// <summary>
    /// Reconciliation finished handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void FiscalOnOperationChanged(object sender, BankProcessingEventArgs e)
    {
        // Every event is written to NLog; the UI log is updated only after a test command has
        // started.
        _log.Debug($"FiscalOnOperationChanged OperationEvent {e.OperationEvent}  Result - {e.TransactionInfo}");
        if (!_logging) return;
        switch (e.OperationEvent)
        {
            // Only CloseReportOperation gets the success text; every other event goes to the
            // default message.
            case eBankProcessingOperationEvents.CloseReportOperation:
                Logging($"nCloseReportOperation successful! \n {e.TransactionInfo}", false);
                break;
            default:
                Logging($"unknowed operation! \n {e.TransactionInfo}", false);
                break;
        }
        // Re-enables the test button for any event that passes the _logging check.
        IsEnabled = true;
    }
    /// <summary>
    /// Bank operation changed handler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BankOnOperationChanged(object sender, BankProcessingEventArgs e)
    {
        _log.Debug($"BankOnOperationChanged OperationEvent {e.OperationEvent} Result {e.TransactionInfo}");
        if (!_logging) return;

        // When TransactionInfo is null, nothing is appended after the separator. For example, a
        // BankPing event with no info logs "BankPing already completed. \n ".
        Logging($"{e.OperationEvent} already completed. \n {(e.TransactionInfo == null ? string.Empty : $"{Environment.NewLine}{e.TransactionInfo}")}", false);
        // The listed events re-enable the test button; any other event leaves it disabled.
        switch (e.OperationEvent)
        {
            case eBankProcessingOperationEvents.CloseReportOperation:
            case eBankProcessingOperationEvents.ReconciliationOperation:
            case eBankProcessingOperationEvents.SaleOperation:
            case eBankProcessingOperationEvents.SaleOperationCp:
            case eBankProcessingOperationEvents.RefundOperation:
            case eBankProcessingOperationEvents.CheckOperation:
            case eBankProcessingOperationEvents.MerchantInfo:
            case eBankProcessingOperationEvents.AcquiringReport:
            case eBankProcessingOperationEvents.ExtendedAcquiringReport:
            case eBankProcessingOperationEvents.MerchantInfoCp:
            case eBankProcessingOperationEvents.FmbtReport:
            case eBankProcessingOperationEvents.BankPing:
                IsEnabled = true;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Adds a log line on the UI thread
    /// </summary>
    /// <param name="test"></param>
    /// <param name="logging"></param>
    private void Logging(string test, bool logging)
    {
        // Invoke runs the add on the UI thread that owns the bound collection and blocks the
        // caller until it completes. Test calls this from a background task.
        Application.Current.Dispatcher.Invoke(new Action(() =>
        {
            // ReSharper disable once PossibleNullReferenceException
            Logs.Add($"{DateTime.Now} - {(logging ? "BANK" : "POS")} - {(test.StartsWith("<TRAN>") ? $"{Environment.NewLine}{test}" : test)}");
        }));
    }

    /// <summary>
    /// Detaching both handlers stops the long-lived device from calling into this view model and
    /// from holding a reference to it.
    /// </summary>
    public void Dispose()
    {
        if (_device != null)
        {
            _device.OperationChanged -= BankOnOperationChanged;
            _device.ReconciliationFinish -= FiscalOnOperationChanged;
        }
    }
    /// <summary>
    /// Runs on the task started by TestCommandExecute. PollDeviceInfo.Result chooses the message,
    /// and the button is re-enabled whatever the outcome.
    /// </summary>
    private void Test()
    {
        PollDeviceInfo info = _device.Ping(true);
        Logging(info.Result ? "Ping Successfully ☺" : "Ping UnSuccessfully \ndevice not response", false);
        IsEnabled = true;
    }
    #endregion
}
