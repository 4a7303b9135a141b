using System;
using Melmebex.Core.Enums.Devices;

namespace Melmebex.Core.Models.Devices
{
    /// <summary>
    /// Аргументы события изменения состояния устройства
    /// </summary>
    public class StateChangedArgs : EventArgs
    {
        public eDeviceStatus OldState { get; set; }

        public eDeviceStatus NewState { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Устройство сообщило текст ошибки
        /// </summary>
        public bool HasRecognizedError { get; set; }
    }
}
