namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Признак способа расчёта (тег 1214)
    /// </summary>
    public enum ePaymentMethodType
    {
        FullPrepayment = 1,
        Prepayment = 2,
        Advance = 3,
        FullPayment = 4,
        PartialPaymentAndCredit = 5,
        Credit = 6,
        CreditPayment = 7
    }
}
