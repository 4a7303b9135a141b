using System;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Результат операции, сформировавшей фискальный документ
    /// </summary>
    public class FiscalRegisterDocumentResult : BaseFiscalRegisterResult
    {
        #region Public Properties

        public uint ShiftNumber { get; set; }
        public uint? FdNumber { get; set; }
        public string FiscalSign { get; set; }
        public DateTime FdDate { get; set; }

        #endregion Public Properties
    }
}
