using System;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Полная информация о фискальном регистраторе
    /// </summary>
    public class FullStatus : BaseFiscalRegisterResult
    {
        #region Public Properties

        public uint ShiftNumber { get; set; }
        public eShiftState? ShiftState { get; set; }
        public uint FdLastDoc { get; set; }
        public uint FdUnsendCount { get; set; }
        public DateTime? FdUnsendFrom { get; set; }
        public string CompanyName { get; set; }
        public string InstallPlace { get; set; }
        public eTaxationType TaxationType { get; set; }
        public eAgentSign? AgentSign { get; set; }
        public string OfdServer { get; set; }
        public string OfdPort { get; set; }
        public string OfdEmailSender { get; set; }
        public uint FdNumber { get; set; }
        public string FiscalSign { get; set; }
        public DateTime FdDate { get; set; }

        #endregion Public Properties
    }
}
