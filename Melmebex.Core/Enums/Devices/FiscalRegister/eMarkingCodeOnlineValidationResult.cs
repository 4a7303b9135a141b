namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Результат онлайн-проверки кода маркировки
    /// </summary>
    public enum eMarkingCodeOnlineValidationResult
    {
        Valid = 0,
        Invalid,
        CodeNotFound,
        Ignored,
        SERVICE_ERROR
    }
}
