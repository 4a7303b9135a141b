namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Состояние смены
    /// </summary>
    public enum eShiftState
    {
        Closed,
        Opened,
        Expired,
        Open = Opened,
        CLOSED = Closed,
        EXPIRED = Expired
    }
}
