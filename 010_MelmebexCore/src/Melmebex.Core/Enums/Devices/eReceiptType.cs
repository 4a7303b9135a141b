namespace Melmebex.Core.Enums.Devices
{
    /// <summary>
    /// Тип чека (признак расчёта)
    /// </summary>
    public enum eReceiptType
    {
        SELL,
        SELL_RETURN,
        BUY,
        BUY_RETURN,
        SELL_CORRECTION,
        BUY_CORRECTION,
        BUYBACK_CORRECTION
    }
}
