using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using System;

namespace Melmebex.Core.Models.Devices.Emulator
{
    /// <summary>
    /// Settings for the fiscal register emulator, serialized with Newtonsoft.Json except for the
    /// derived IsHighFfdVersion.
    /// </summary>
    public class FiscalRegisterEmulatorSettings
    {
        #region PROPERTIES

        /// <summary>
        /// Серийный номер ККМ
        /// </summary>
        public String SerialNumber { get; set; }
        /// <summary>
        /// Регистрационный номер ККТ
        /// </summary>
        public String RegNumber { get; set; }
        /// <summary>
        /// Номер фискального накопителя
        /// </summary>
        public String FnNumber { get; set; }
        /// <summary>
        /// Дата окончания работы фискального накопителя
        /// </summary>
        public DateTime? FnEndAt { get; set; }
        /// <summary>
        /// ИНН организации
        /// </summary>
        public String CompanyInn { get; set; }
        /// <summary>
        /// Название организации
        /// </summary>
        public String CompanyName { get; set; }
        /// <summary>
        /// Система налогообложения
        /// </summary>
        public eTaxationType TaxationType { get; set; }
        /// <summary>
        /// Признак агента
        /// </summary>
        public eAgentSign AgentSign { get; set; }
        public String InstallAdress { get; set; }
        public String InstallPlace { get; set; }
        /// <summary>
        /// ИНН оператора фискальных данных
        /// </summary>
        public String OfdInn { get; set; }
        public String OfdServer { get; set; }
        /// <summary>
        /// Наименование ОФД
        /// </summary>
        public String OfdName { get; set; }
        /// <summary>
        /// Порт ОФД
        /// </summary>
        public String OfdPort { get; set; }
        public String OfdEmailSender { get; set; }
        /// <summary>
        /// Количество непереданных фискальных документов
        /// </summary>
        public uint? FdUnsendCount { get; set; }
        public DateTime? FdUnsendFrom { get; set; }
        public String FfdVersionKkm { get; set; }
        /// <summary>
        /// Derived from FfdVersionKkm, so it is kept out of JSON. It is true only for the exact,
        /// case-sensitive strings "1.F5" or "1.F"; null or any other value gives false.
        /// </summary>
        [JsonIgnore]
        public Boolean IsHighFfdVersion { get { return this.FfdVersionKkm == "1.F5" || this.FfdVersionKkm == "1.F"; } }
        /// <summary>
        /// Defaults to 72 when not set, including when deserialized JSON omits the property.
        /// </summary>
        public UInt32 LineLength { get; set; } = 72;

        #endregion
    }
}
