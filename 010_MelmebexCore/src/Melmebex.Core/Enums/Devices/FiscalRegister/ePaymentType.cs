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
        OTHER
    }
}
