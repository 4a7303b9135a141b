namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Признак предмета расчёта (тег 1212)
    /// </summary>
    public enum ePaymentObject
    {
        Product = 1,
        ProductSale = 2,
        Wager = 3,
        ProductNoMarking = 30,
        ProductSaleNoMarking = 31,
        WagerNoMarking = 32
    }
}
