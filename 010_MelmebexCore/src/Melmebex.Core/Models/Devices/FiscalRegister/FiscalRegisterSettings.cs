namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Настройки подключения фискального регистратора
    /// </summary>
    public class FiscalRegisterSettings
    {
    }
}
