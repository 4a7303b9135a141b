using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Тип налога 
    /// </summary>
    internal enum eTaxType
    {
        /// <summary>
        /// Values start at 1, so zero is not a tax type. The calculated rates 3 and 4 pair with 1
        /// and 2.
        /// </summary>
        [Description("20% VAT")]
        Vat20 = 1, //!< 20% НДС
        [Description("10% VAT")]
        Vat10 = 2, //!< 10% НДС
        [Description("Расчетный 20% VAT")]
        Vat120 = 3, //!< Расчетный 20% НДС
        [Description("Расчетный 10% VAT")]
        Vat110 = 4, //!< Расчетный 10% НДС
        [Description("НДС 0%")]
        Vat0 = 5, //!< НДС 0%
        [Description("Без НДС")]
        VatNo = 6, //!< без НДС                
    }
}
