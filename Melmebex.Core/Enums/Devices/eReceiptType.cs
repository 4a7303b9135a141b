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
        BUYBACK_CORRECTION,
        SELL_RETURN_CORRECTION,

        // Написания драйвера Штрих-М: тип чека и его коррекция
        cashIncome = SELL,
        cashlessIncome = SELL_CORRECTION,
        cashWithdraw = SELL_RETURN,
        cashlessWithdraw = SELL_RETURN_CORRECTION,
        income = BUY,
        incomeCorrection = BUY_CORRECTION,
        withdraw = BUY_RETURN,
        withdrawCorrection = BUYBACK_CORRECTION,
        Purchase = BUY,
        // АТОЛ
        Sell = SELL,

        // Написания драйвера VikiPrint: тип чека и тип чека коррекции
        Sale = SELL,
        SaleReturn = SELL_RETURN,
        PurchaseReturn = BUY_RETURN,
        FiscalInvoice = SELL_RETURN_CORRECTION,
        FiscalReceipt = BUY_CORRECTION,
        NonFiscalInvoice = BUYBACK_CORRECTION,
        BackIncome = SELL_RETURN_CORRECTION,
        Consumption = BUY_CORRECTION,
        BackConsumption = BUYBACK_CORRECTION
    }
}
