namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Состояние фискального накопителя (фаза жизни ФН и состояние смены)
    /// </summary>
    public enum eFiscalStatus
    {
        Initialized = 0,
        ReadyForFiscalization = 1,
        FiscalMode = 3,
        PostFiscalMode = 7,
        ModeInternetNotConfigured = 18
    }
}
