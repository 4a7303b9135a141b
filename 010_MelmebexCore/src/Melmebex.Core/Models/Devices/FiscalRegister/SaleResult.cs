namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    using System;
    using Melmebex.Core.Helpers;

    public class SaleResult : FiscalRegisterDocumentResult
    {
        #region Public Properties
        public Guid CommandId { get; set; }
        public decimal Total { get; set; }
        public decimal CashAmount { get; set; }
        public decimal CardAmount { get; set; }
        public decimal PrepaidAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal OtherAmount { get; set; }

        #endregion Public Properties

        #region Public Methods

        public override string ToString()
        {
            return this.ToJson(true);
        }

        #endregion Public Methods
    }
}
