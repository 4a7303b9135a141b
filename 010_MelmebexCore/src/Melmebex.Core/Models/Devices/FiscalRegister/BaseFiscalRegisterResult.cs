using System;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Базовый результат операции фискального регистратора
    /// </summary>
    public class BaseFiscalRegisterResult
    {
        #region Public Properties

        public string Error { get; set; }
        public bool Success { get; set; }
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

        #endregion Public Properties
    }
}
