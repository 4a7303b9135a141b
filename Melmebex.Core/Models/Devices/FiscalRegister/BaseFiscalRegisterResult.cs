using System;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Базовый результат операции фискального регистратора
    /// </summary>
    public class BaseFiscalRegisterResult : BaseDeviceResult
    {
        #region Public Properties

        public string Kkm { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
        public string RegNumber { get; set; }
        public string DriverVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string FfdVersion { get; set; }
        public string FnNumber { get; set; }
        public DateTime? FnEnd { get; set; }
        public string InstallAdress { get; set; }
        public string OfdInn { get; set; }
        public string OfdName { get; set; }
        public string CompanyInn { get; set; }
        public decimal CashBalance { get; set; }
        public uint LineLength { get; set; }
        public DateTime? DateTimeKkm { get; set; }
        public DateTime? DateTimeSystem { get; set; }

        /// <summary>
        /// Версия ФФД числом для сравнения с <see cref="eFfdMode"/> ("1.05" - 105, "1.2" - 120)
        /// </summary>
        public int FfdVersionValue
        {
            get
            {
                switch (FfdVersion)
                {
                    case "1.0": return eFfdMode.Ffd100;
                    case "1.05": return eFfdMode.Ffd105;
                    case "1.1": return eFfdMode.Ffd110;
                    case "1.2": return eFfdMode.Ffd120;
                    default: return 0;
                }
            }
        }

        #endregion Public Properties
    }
}
