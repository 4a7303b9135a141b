namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Статус товара по ответу ОИСМ
    /// </summary>
    public enum eOISMGoodsStatusResponse
    {
    }
}
