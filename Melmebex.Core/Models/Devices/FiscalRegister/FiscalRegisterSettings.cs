using Melmebex.Core.Enums;
using Melmebex.Core.Models.Devices.Emulator;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Настройки подключения фискального регистратора
    /// </summary>
    public class FiscalRegisterSettings : BaseDeviceSettings
    {
        #region Public Properties

        public eConnectionType ConnectionType { get; set; }
        public eCOMPort SerialPort { get; set; }
        public eBaudValues Baud { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Начальное состояние эмулятора ФР
        /// </summary>
        public FiscalRegisterEmulatorSettings EmulatorSettings { get; set; }

        #endregion Public Properties
    }
}
