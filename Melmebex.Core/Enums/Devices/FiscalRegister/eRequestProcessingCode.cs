namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Код обработки запроса о коде маркировки
    /// </summary>
    public enum eRequestProcessingCode
    {
    }
}
