namespace Melmebex.Core.Enums.Devices.BankProcessing
{
    /// <summary>
    /// Тип операции оплаты картой
    /// </summary>
    public enum ePosPayType
    {
        Sale,
        Refund,
        Unsigned,
        Preauth_ReInet,
        Undefined
    }
}
