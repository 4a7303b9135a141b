using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.Emulator;

namespace Melmebex.Core.Models.Devices.BankProcessing
{
    /// <summary>
    /// Настройки подключения банковского терминала
    /// </summary>
    public class BankProcessingSettings
    {
        #region Подключение

        public eConnectionType ConnectionType { get; set; }
        public eCOMPort SerialPort { get; set; }
        public eBaudValues Baud { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Путь к файлу настроек подключения (драйвера)
        /// </summary>
        public string ConnectionFilePath { get; set; }
        public string SoftwareType { get; set; }
        public string TerminalId { get; set; }

        /// <summary>
        /// Результат последней проверки связи
        /// </summary>
        public bool LastConnectionStatus { get; set; }

        /// <summary>
        /// Платёжная система для сверки итогов (null - по умолчанию драйвера)
        /// </summary>
        public eReconciliationTypes? ReconciliationType { get; set; }

        /// <summary>
        /// Настройки эмулятора банковского терминала
        /// </summary>
        public BankProcessingEmulatorSettings EmulatorSettings { get; set; }

        #endregion

        #region Печать слипа

        public uint FontType { get; set; } = 1;
        public uint PrintDelay { get; set; } = Helpers.Consts.BankProcessingSettings.DEFAULT_PRINT_DELAY;
        public int PrintSlipCount { get; set; } = Helpers.Consts.BankProcessingSettings.DEFAULT_SLIP_COUNT;

        /// <summary>
        /// Вернуть параметры печати слипа к значениям по умолчанию
        /// </summary>
        public void SetDefaultPrintSlipSettings()
        {
            PrintDelay = Helpers.Consts.BankProcessingSettings.DEFAULT_PRINT_DELAY;
            PrintSlipCount = Helpers.Consts.BankProcessingSettings.DEFAULT_SLIP_COUNT;
        }

        #endregion
    }
}
