/*
 * Holds the settings for a bank processing emulator: organization name, INN, terminal and merchant
 * identifiers, an eBankProcessingEmulatorAction value, and a line width that defaults to 72.
 */
using Melmebex.Core.Enums.Devices.Emulator;
using System;

namespace Melmebex.Core.Models.Devices.Emulator
{
    public class BankProcessingEmulatorSettings
    {
        #region PROPERTIES

        /// <summary>
        /// Название организации
        /// </summary>
        public String Organization { get; set; }
        public String INN { get; set; }
        public String Terminal { get; set; }
        public String Merchant { get; set; }
        public eBankProcessingEmulatorAction TransactionAction { get; set; }
        public UInt32 LineLength { get; set; } = 72;

        #endregion
    }
}
