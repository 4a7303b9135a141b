/*
 * Main view model that exposes the fiscal register and bank processing devices held by the shared
 * MelmebexBusinessLogic singleton, and offers commands to connect or configure them, show the main
 * window, exit, restart and update the program. The constructor takes the current devices from the
 * singleton and subscribes to its device state, update and emulator events. A timer re-raises the
 * device property notifications every two seconds so bindings re-read device status. Background
 * events are marshalled to the UI dispatcher before any window is opened. Dispose stops the timer
 * and detaches the handlers the constructor attached.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NLog;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Cashbox.MVVM.Views;
using Melmebex.Cashbox.MVVM.Views.Dialogs;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.Emulator;
using Melmebex.Core.Models.EventModels;

namespace Melmebex.Cashbox.MVVM.ViewModels
{
    class MainVM : ObservableObject, IDisposable
    {
        #region Fields

        /// <summary>
        /// One static logger is shared by all instances; entries tagged ByUser record actions the
        /// user started from the UI.
        /// </summary>
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// System.Threading timer whose callback runs on a thread pool thread. It is kept in a
        /// field so Dispose can stop it.
        /// </summary>
        private Timer _tmr;

        private IFiscalRegister _selectedFiscalRegister;

        private IBankProcessing _selectedBankProcessing;

        /// <summary>
        /// Public backing field; writing it directly skips the change notification raised by
        /// NewUpdateAvailable.
        /// </summary>
        public bool newUpdateAvailable;

        /// <summary>
        /// Set to true just before exit or restart. No change notification is raised for it in this
        /// class.
        /// </summary>
        public bool IsBusy { get; private set; }

        public bool NewUpdateAvailable
        {
            get { return newUpdateAvailable; }
            set
            {
                newUpdateAvailable = value;
                RaisePropertyChanged(nameof(NewUpdateAvailable));
            }
        }

        /// <summary>
        /// Выбранный фискальный регистратор.
        /// </summary>
        public IFiscalRegister SelectedFiscalRegister
        {
            get { return _selectedFiscalRegister; }
            set
            {
                _selectedFiscalRegister = value;
                RaisePropertyChanged(nameof(SelectedFiscalRegister));
            }
        }

        /// <summary>
        /// Выбранный платежный терминал.
        /// </summary>
        public IBankProcessing SelectedBankProcessing
        {
            get { return _selectedBankProcessing; }
            set
            {
                _selectedBankProcessing = value;
                RaisePropertyChanged(nameof(SelectedBankProcessing));
            }
        }

        /// <summary>
        /// Собержит чеки полученные от эмулятора
        /// </summary>
        private ObservableCollection<string> _logRecieptStrings = new ObservableCollection<string>();

        /// <summary>
        /// Версия программы.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Each command is created on first access and cached, so repeated reads of a command
        /// property return the same instance.
        /// </summary>
        private RelayCommand _cashboxSettingsCommand;
        private RelayCommand _bankProcessingSettingsCommand;
        private RelayCommand _showWindowCommand;
        private RelayCommand _exitApplicationCommand;
        private RelayCommand _restartAppCommand;
        private RelayCommand _updateCommand;

        #endregion

        #region Methods

        /// <summary>
        /// Конструктор.
        /// </summary>
        public MainVM()
        {
            // The first tick comes after 2000 ms, then one every 2000 ms.
            _tmr = new Timer(Tick, null, 2000, 2000);

            Version = Helpers.GetSoftwareVersion().ToString();
            // Each subscription here has a matching unsubscription in Dispose; adding one needs a
            // matching removal there.
            Singleton<MelmebexBusinessLogic>.Instance.DeviceStateChanged += OnDeviceStateChanged;
            Singleton<MelmebexBusinessLogic>.Instance.UpdateManager.NewUpdateAvailable += NewUpdateAvailableWindow;
            Singleton<MelmebexBusinessLogic>.Instance.EmulatorResultReceived += EmulatorResultReceived;

            // Either device may be null when none is configured. The settings commands treat null
            // as "not connected" and show a connect dialog instead.
            SelectedFiscalRegister = Singleton<MelmebexBusinessLogic>.Instance.FiscalRegister;
            SelectedBankProcessing = Singleton<MelmebexBusinessLogic>.Instance.BankProcessing;
        }

        /// <summary>
        /// Raises change events without changing any value, so bound views re-read the device
        /// objects' current state.
        /// </summary>
        private void Tick(object state)
        {
            RaisePropertyChanged(nameof(SelectedFiscalRegister));
            RaisePropertyChanged(nameof(SelectedBankProcessing));
        }

        /// <summary>
        /// Открыть окно настроек ККМ.
        /// </summary>
        public RelayCommand CashboxSettingsCommand =>
            _cashboxSettingsCommand ?? (_cashboxSettingsCommand = new RelayCommand(() =>
            {
                Logger.Debug(
                    $@"ByUser ""Настройка ККМ"" {(SelectedFiscalRegister == null ? string.Empty : $"name device:{SelectedFiscalRegister.Name}")}");

                bool? dialogResult;

                // With no device the connect dialog is shown; otherwise the settings dialog for
                // the current device is shown.
                if (SelectedFiscalRegister == null)
                {
                    ConnectFiscalRegisterDialog connectFiscalRegisterDialog = new ConnectFiscalRegisterDialog();

                    dialogResult = connectFiscalRegisterDialog.ShowDialog();

                    if (dialogResult == true)
                    {
                        // After a confirmed dialog the singleton reloads the register, and the
                        // property is refreshed from the singleton rather than from the dialog.
                        Singleton<MelmebexBusinessLogic>.Instance.UpdateFiscalRegister(false);
                        SelectedFiscalRegister = Singleton<MelmebexBusinessLogic>.Instance.FiscalRegister;
                    }
                }
                else
                {
                    FiscalRegisterSettingsDialog fiscalRegisterSettings = new FiscalRegisterSettingsDialog();

                    dialogResult = fiscalRegisterSettings.ShowDialog();

                    if (dialogResult == true)
                    {
                        Singleton<MelmebexBusinessLogic>.Instance.UpdateFiscalRegister(false);
                        SelectedFiscalRegister = Singleton<MelmebexBusinessLogic>.Instance.FiscalRegister;
                    }
                    else
                        SelectedFiscalRegister = Singleton<MelmebexBusinessLogic>.Instance.FiscalRegister;
                }

                Logger.Debug($@"ByUser ""CashBoxSettings"" InvokeResult={dialogResult} ");

                // Runs after either dialog whatever its result, pushing the saved token and
                // connection URL to the API client.
                Singleton<MelmebexBusinessLogic>.Instance.ApiClient.ChangeToken(SettingsDataManager.Settings.Token);
                Singleton<MelmebexBusinessLogic>.Instance.ApiClient.ChangeBaseUrl(SettingsDataManager.Settings.Connection);
            }));

        /// <summary>
        /// Открыть окно настроек эквайринга.
        /// </summary>
        public RelayCommand BankProcessingSettingsCommand =>
            _bankProcessingSettingsCommand ?? (_bankProcessingSettingsCommand = new RelayCommand(() =>
            {
                Logger.Debug($@"ByUser ""Настройка Эквайринга"" {(SelectedBankProcessing == null ? string.Empty : $"name device:{SelectedBankProcessing.Name}")}");

                bool? dialogResult;

                // Same connect-or-configure choice as the fiscal register command. Unlike that
                // command, the API client is not refreshed afterwards.
                if (SelectedBankProcessing == null)
                {
                    ConnectBankProcessingDialog connectBankProcessingDialog = new ConnectBankProcessingDialog();

                    dialogResult = connectBankProcessingDialog.ShowDialog();

                    if (dialogResult == true)
                    {
                        Singleton<MelmebexBusinessLogic>.Instance.UpdateBankProcessing();
                        SelectedBankProcessing = Singleton<MelmebexBusinessLogic>.Instance.BankProcessing;
                    }
                }
                else
                {
                    BankProcessingSettingsDialog settingsDialog = new BankProcessingSettingsDialog();

                    dialogResult = settingsDialog.ShowDialog();

                    if (dialogResult == true)
                    {
                        Singleton<MelmebexBusinessLogic>.Instance.UpdateBankProcessing();
                        SelectedBankProcessing = Singleton<MelmebexBusinessLogic>.Instance.BankProcessing;
                    }
                    else
                        SelectedBankProcessing = Singleton<MelmebexBusinessLogic>.Instance.BankProcessing;
                }

                Logger.Debug($@"ByUser ""BankProcessingSettingsDialog"" InvokeResult={dialogResult}");
            }));

        /// <summary>
        /// Открыть окно приложения.
        /// </summary>
        public RelayCommand ShowWindowCommand =>
            _showWindowCommand ?? (_showWindowCommand = new RelayCommand(() =>
            {
                Logger.Debug("ByUser \"ShowWindow\"");

                // When there is no main window the command does nothing.
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    Application.Current.MainWindow.Show();
                }
            }));

        /// <summary>
        /// Выход из приложения
        /// </summary>
        public RelayCommand ExitApplicationCommand =>
            _exitApplicationCommand ?? (_exitApplicationCommand = new RelayCommand(() =>
            {
                QuestionDialog dlg = new QuestionDialog("Действительно завершить работу РМК?", "Подтверждение");

                bool? dialogResult = dlg.ShowDialog();

                Logger.Debug($@"ByUser ""ExitApplicationDialog"" InvokeResult={dialogResult}");

                // Only an explicit true continues; closing the dialog gives false or null and
                // leaves the application running.
                if (dialogResult == true)
                {
                    IsBusy = true;
                    // DeviceStateChanged is detached before the business logic is disposed. The
                    // other handlers are detached only in Dispose. The process then shuts down
                    // with exit code 1.
                    Singleton<MelmebexBusinessLogic>.Instance.DeviceStateChanged -= OnDeviceStateChanged;
                    Singleton<MelmebexBusinessLogic>.Instance.Dispose();
                    Application.Current.Shutdown(1);
                }
            }));

        /// <summary>
        /// Перезапуск приложения
        /// </summary>
        public RelayCommand RestartApplicationCommand =>
            _restartAppCommand ?? (_restartAppCommand = new RelayCommand(() =>
            {
                QuestionDialog dlg = new QuestionDialog("Действительно перезапустить РМК?", "Внимание");

                bool? dialogResult = dlg.ShowDialog();

                Logger.Debug($@"ByUser ""RestartAppDialog"" InvokeResult={dialogResult}");

                if (dialogResult == true)
                {
                    IsBusy = true;
                    // A new instance is started from the entry assembly's path with the "restart"
                    // argument before this one shuts down, so for a short time both processes run.
                    string arg = "restart";
                    Logger.Info($@"Restart application. args:{arg}");
                    Process prc = new Process();
                    prc.StartInfo.FileName = Application.ResourceAssembly.Location;
                    prc.StartInfo.Arguments = arg;
                    prc.Start();
                    Singleton<MelmebexBusinessLogic>.Instance.DeviceStateChanged -= OnDeviceStateChanged;
                    Singleton<MelmebexBusinessLogic>.Instance.Dispose();
                    Application.Current.Shutdown(1);
                }
            }));

        /// <summary>
        /// Запустить обновление программы
        /// </summary>
        public RelayCommand UpdateCommand =>
            _updateCommand ?? (_updateCommand = new RelayCommand(() =>
            {
                Logger.Debug($@"ByUser ""Update""");
                // The flag is cleared first, so the update indicator disappears as soon as the
                // update starts.
                NewUpdateAvailable = false;
                // The update runs on a background task to keep the UI responsive. Only a false
                // result shows a dialog, created through Dispatcher.Invoke because windows must be
                // created on the UI thread.
                Task.Factory.StartNew(() =>
                {
                    var result = Singleton<MelmebexBusinessLogic>.Instance.UpdateManager.StartForcedUpdate();
                    if (!result)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            WarningDialog wd = new WarningDialog(
                                "Пожалуйста, свяжитесь с технической поддержкой для проведения обновления в ручную",
                                "Ошибка обновления", "", "Ok", "txtColorNo");
                            wd.ShowDialog();
                        }));
                    }
                });
            }));

        /// <summary>
        /// May be raised on any thread. A change event is raised only when HasRecognizedError is
        /// set. A null sender matches neither case, and a sender implementing both interfaces
        /// matches only the first case.
        /// </summary>
        private void OnDeviceStateChanged(object sender, StateChangedArgs e)
        {
            Logger.Debug(
                $@"<StateChanged> from {(sender == null ? null : sender.GetType().Name)}  {e.OldState} ==> {e.NewState}");

            switch (sender)
            {
                case IFiscalRegister _fiscalRegister:
                    if (e.HasRecognizedError)
                    {
                        RaisePropertyChanged(nameof(SelectedFiscalRegister));
                    }

                    break;
                case IBankProcessing _bankProcessing:
                    if (e.HasRecognizedError)
                    {
                        RaisePropertyChanged(nameof(SelectedBankProcessing));
                    }

                    break;
            }
        }

        private void NewUpdateAvailableWindow(object sender, UpdateInfo e)
        {
            // Runs on the UI thread through the Dispatcher.Invoke call below.
            void OpenNewUpdateAvailableWindow()
            {
                string msg = $"Доступна программа РМК {e.Version}" +
                             $"\nХотите обновить РМК?";
                Logger.Info($"New update available. ShowDialog:{e.ShowDialog} message:{msg}");
                // Returns early when WindowLocator reports an open WarningDialog, so repeated
                // notifications do not stack dialogs.
                if (WindowLocator.HasOpenWindow<WarningDialog>(""))
                    return;
                WarningDialog wd = new WarningDialog("Доступно обновление", msg, null, "Да", "Нет", "Подробнее...",
                    true, true, false, true);
                wd.Topmost = true;
                wd.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                var dialogResult = wd.ShowDialog();
                Logger.Debug($"User select new update: {dialogResult}");
                // Choosing "Да" returns true and runs UpdateCommand, which clears the flag again
                // and starts the forced update.
                if (dialogResult == true)
                    UpdateCommand.Execute(null);
            }

            // When ShowDialog is false the event is ignored entirely and the flag is not set.
            // Because Invoke is synchronous and the dialog is modal, the raising thread waits
            // until the user answers.
            if (e.ShowDialog)
            {
                NewUpdateAvailable = true;
                Application.Current.Dispatcher.Invoke(new Action(OpenNewUpdateAvailableWindow));
            }
        }
        private void EmulatorResultReceived(object sender, EmulatorEventArgs e)
        {
            // Emulator results not meant for printing are dropped.
            if (!e.Print)
                return;

            AddLogReciept(e.Data);
        }

        private void AddLogReciept(string data)
        {

            void OpenReceiptDialog()
            {
                // The receipt is added before the open-window check, so receipts that arrive while
                // the dialog is open are still recorded.
                _logRecieptStrings.Add(data);

                if (WindowLocator.HasOpenWindow<ReceiptDialog>(""))
                    return;

                ReceiptDialog window = new ReceiptDialog("Лог квитанций", _logRecieptStrings);
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                window.Topmost = true;
                window.Show();
            }

            // Invoke makes the collection change and any window creation happen on the UI thread,
            // and blocks the caller until they finish.
            Application.Current.Dispatcher.Invoke(new Action(OpenReceiptDialog));
        }

        /// <summary>
        /// Stops the timer and detaches the three handlers attached in the constructor. The
        /// business logic singleton itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _tmr?.Dispose();
            Singleton<MelmebexBusinessLogic>.Instance.DeviceStateChanged -= OnDeviceStateChanged;
            Singleton<MelmebexBusinessLogic>.Instance.UpdateManager.NewUpdateAvailable -= NewUpdateAvailableWindow;
            Singleton<MelmebexBusinessLogic>.Instance.EmulatorResultReceived -= EmulatorResultReceived;
        }

        #endregion
    }
}
