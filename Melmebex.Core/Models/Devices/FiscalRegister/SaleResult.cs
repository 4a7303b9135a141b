/*
 * Carries a sale's total split by payment kind, along with the fiscal document details inherited
 * from FiscalRegisterDocumentResult. FillLiteStatusInfo copies those details from another result,
 * and ToString renders the object as JSON through the ToJson helper.
 */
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

        /// <summary>
        /// Заполнить реквизиты фискального документа (номер, дата, признак, смена) и ошибку
        /// </summary>
        public void FillLiteStatusInfo(FiscalRegisterDocumentResult document)
        {
            // A null source leaves every field unchanged.
            if (document == null)
                return;
            FdNumber = document.FdNumber;
            FdDate = document.FdDate;
            FiscalSign = document.FiscalSign;
            ShiftNumber = document.ShiftNumber;
            // Error is copied only when the source has text, so an empty source error never clears
            // an error already set here.
            if (!string.IsNullOrEmpty(document.Error))
                Error = document.Error;
        }

        public override string ToString()
        {
            return this.ToJson(true);
        }

        #endregion Public Methods
    }
}
