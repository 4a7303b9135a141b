namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Результат обработки запроса о коде маркировки
    /// </summary>
    public enum eMarkingCodeRequestProcessingResult
    {
    }
}
