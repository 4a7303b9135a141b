namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Способ оплаты
    /// </summary>
    public enum ePaymentType
    {
        CASH,
        CARD,
        ADVANCE,
        CREDIT,
        OTHER,
        // Написания драйвера VikiPrint
        Cash = CASH,
        Electronic = CARD,
        Electron = CARD,
        AdvancePayment = ADVANCE,
        Credit = CREDIT,
        CreditPayment = OTHER
    }
}
