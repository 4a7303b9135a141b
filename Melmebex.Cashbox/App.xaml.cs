using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using H.NotifyIcon;
using NLog;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Cashbox.MVVM.ViewModels;
using Melmebex.Cashbox.MVVM.Views;
using Melmebex.Core.Helpers;

namespace Melmebex.Cashbox
{
    /// <summary>
    /// Старт РМК: один экземпляр, архивация и очистка логов, бизнес-логика, скрытое главное окно и значок в трее
    /// </summary>
    public partial class App : Application
    {
        #region Fields

        /// <summary>
        /// Имя блокировки единственного экземпляра
        /// </summary>
        private const string INSTANCE_NAME = "Melmebex.Cashbox";

        /// <summary>
        /// Аргумент, с которым РМК запускает себя при перезапуске (MainVM.RestartApplicationCommand)
        /// </summary>
        private const string RESTART_ARGUMENT = "restart";

        /// <summary>
        /// Сколько секунд новый экземпляр ждёт завершения старого при перезапуске
        /// </summary>
        private const int RESTART_WAIT_SECONDS = 60;

        private static readonly Logger m_Logger = LogManager.GetCurrentClassLogger();

        private LogArchiver _logArchiver;
        private LogCleaner _logCleaner;
        private MainVM _mainVM;
        private TaskbarIcon _trayIcon;

        #endregion

        #region Application

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            m_Logger.Info($"Запуск РМК {Helpers.GetSoftwareVersion()} {string.Join(" ", e.Args)}");

            if (!TakeInstance(e.Args.Contains(RESTART_ARGUMENT)))
            {
                m_Logger.Warn("РМК уже запущена");
                Shutdown();
                return;
            }

            _logArchiver = new LogArchiver();
            _logCleaner = new LogCleaner();

            // MainVM подписывается на события UpdateManager, который создаёт Init
            Singleton<MelmebexBusinessLogic>.Instance.Init();
            _mainVM = new MainVM();

            MainWindow = new MainWindow { DataContext = _mainVM };
            _trayIcon = (TaskbarIcon)FindResource("TrayIcon");
            _trayIcon.DataContext = _mainVM;
            _trayIcon.ForceCreate(false);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            m_Logger.Info($"Завершение РМК, код {e.ApplicationExitCode}");
            _trayIcon?.Dispose();
            _mainVM?.Dispose();
            if (Singleton<MelmebexBusinessLogic>.Instantiated)
            {
                Singleton<MelmebexBusinessLogic>.Instance.Dispose();
            }
            _logCleaner?.Dispose();
            _logArchiver?.Dispose();
            SingleInstance.Release();
            base.OnExit(e);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Занять блокировку единственного экземпляра; при перезапуске ждать, пока старый экземпляр её освободит
        /// </summary>
        private static bool TakeInstance(bool restart)
        {
            for (var second = 0; ; second++)
            {
                if (SingleInstance.Validate(INSTANCE_NAME))
                {
                    return true;
                }

                if (!restart || second >= RESTART_WAIT_SECONDS)
                {
                    return false;
                }

                Thread.Sleep(1000);
            }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            m_Logger.Error(e.Exception, "Необработанное исключение");
            e.Handled = true;
        }

        #endregion
    }
}
