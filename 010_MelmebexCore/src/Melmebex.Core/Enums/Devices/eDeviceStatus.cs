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
        Off
    }
}
