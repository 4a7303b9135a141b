namespace Melmebex.Core.Models.Devices.BankProcessing
{
    /// <summary>
    /// Настройки подключения банковского терминала
    /// </summary>
    public class BankProcessingSettings
    {
    }
}
