namespace Melmebex.Core.Enums.Devices
{
    /// <summary>
    /// Состояние устройства
    /// </summary>
    public enum eDeviceStatus
    {
        NotInit,
        Ready,
        Busy,
        Error,
        Off,
        Connecting,
        Unknown,
        Ok = Ready,
        OK = Ready,
        Online = Ready,
        Idle = Ready,
        ConnectionEstablished = Ready,
        Working = Busy,
        Offline = Off,
        Connection = Connecting,
        CheckingAvailable = Connecting
    }
}
