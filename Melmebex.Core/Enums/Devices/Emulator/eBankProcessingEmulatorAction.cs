namespace Melmebex.Core.Enums.Devices.Emulator
{
    /// <summary>
    /// Результат, который возвращает эмулятор банковского терминала
    /// </summary>
    public enum eBankProcessingEmulatorAction
    {
        Success,
        NoAnswer,
        ConnectionError
    }
}
