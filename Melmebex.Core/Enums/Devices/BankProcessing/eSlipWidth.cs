namespace Melmebex.Core.Enums.Devices.BankProcessing
{
    /// <summary>
    /// Ширина ленты для печати слипа, мм
    /// </summary>
    public enum eSlipWidth
    {
        W57 = 57,
        W80 = 80
    }
}
