using System;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Models.Devices;

namespace Melmebex.Core.Devices.Interfaces
{
    /// <summary>
    /// Устройство (ФР или банковский терминал)
    /// </summary>
    public interface IDevice : IDisposable
    {
        eDeviceType Type { get; }

        string Name { get; }

        eConnectionType ConnectionType { get; }

        eDeviceStatus State { get; }

        string Error { get; }

        string ModelName { get; }

        string SoftwareVersion { get; }

        string SerialNumber { get; }

        bool IsInitialized { get; }

        /// <summary>
        /// Изменение состояния устройства
        /// </summary>
        event EventHandler<StateChangedArgs> StateChanged;

        /// <summary>
        /// Инициализация устройства
        /// </summary>
        /// <param name="startPeriodicPing">Запустить периодическую проверку устройства</param>
        /// <param name="jsonSettings">Настройки устройства в JSON</param>
        PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null);

        /// <summary>
        /// Проверка связи с устройством
        /// </summary>
        PollDeviceInfo Ping(bool forced = false);
    }
}
