namespace Melmebex.Core.Enums.Devices
{
    /// <summary>
    /// Тип устройства
    /// </summary>
    public enum eDeviceType
    {
        FiscalRegister,
        FiscalRegisterViaService,
        BankProcessing,
        FISCAL_REGISTER = FiscalRegister
    }
}
