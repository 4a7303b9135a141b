using System;
using System.Threading;
using System.Threading.Tasks;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using NLog;

namespace Melmebex.Core.Models.Devices
{
    /// <summary>
    /// Базовый класс драйвера устройства: состояние, событие его изменения и периодическая проверка
    /// </summary>
    /// <typeparam name="T">Интерфейс устройства</typeparam>
    public abstract class GenericDevice<T> : IDisposable
    {
        #region Private members

        private static readonly Logger m_Logger = LogManager.GetCurrentClassLogger();
        private readonly object _checkLock = new object();
        private eDeviceStatus _state = eDeviceStatus.NotInit;
        private CancellationTokenSource _checkCancellation;

        #endregion

        #region Public properties

        public abstract eDeviceType Type { get; }

        public abstract string Name { get; }

        public abstract eConnectionType ConnectionType { get; }

        /// <summary>
        /// Состояние устройства; изменение вызывает <see cref="StateChanged"/>
        /// </summary>
        public eDeviceStatus State
        {
            get => _state;
            protected set
            {
                var old = _state;
                _state = value;
                if (old != value)
                    StateChanged?.Invoke(this, new StateChangedArgs { OldState = old, NewState = value, Error = Error, HasRecognizedError = !string.IsNullOrEmpty(Error) });
            }
        }

        public string Error { get; protected set; }

        public string ModelName { get; protected set; }

        public string SoftwareVersion { get; protected set; }

        public string SerialNumber { get; protected set; }

        public bool IsInitialized { get; protected set; }

        public bool IsDisposed { get; protected set; }

        public ulong ErrorsCount { get; protected set; }

        /// <summary>
        /// Период проверки устройства, мс (0 - проверка не запускается)
        /// </summary>
        public int CheckPeriod { get; protected set; }

        #endregion

        public event EventHandler<StateChangedArgs> StateChanged;

        #region Public methods

        public abstract PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null);

        public virtual PollDeviceInfo Ping(bool forced = false)
        {
            return new PollDeviceInfo { Result = IsInitialized && !IsDisposed, Error = Error };
        }

        public virtual void Dispose()
        {
            StopCheckTask();
            IsInitialized = false;
            IsDisposed = true;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Периодическая проверка устройства
        /// </summary>
        protected abstract void DoCheck();

        /// <summary>
        /// Запустить периодический вызов <see cref="DoCheck"/> раз в <see cref="CheckPeriod"/> мс
        /// </summary>
        protected void RunCheckTask()
        {
            lock (_checkLock)
            {
                if (_checkCancellation != null || CheckPeriod <= 0 || IsDisposed)
                    return;
                var cancellation = _checkCancellation = new CancellationTokenSource();
                Task.Factory.StartNew(() =>
                {
                    while (!cancellation.Token.WaitHandle.WaitOne(CheckPeriod))
                    {
                        try
                        {
                            DoCheck();
                        }
                        catch (Exception ex)
                        {
                            m_Logger.Warn(ex, $"Ошибка периодической проверки устройства {Name}");
                        }
                    }
                }, TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Остановить периодическую проверку
        /// </summary>
        protected void StopCheckTask()
        {
            lock (_checkLock)
            {
                _checkCancellation?.Cancel();
                _checkCancellation = null;
            }
        }

        #endregion
    }
}
