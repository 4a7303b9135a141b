namespace Melmebex.Core.Models.Devices
{
    /// <summary>
    /// Результат операции устройства со значением
    /// </summary>
    public class DeviceResult<T> : BaseDeviceResult
    {
        public T Value { get; set; }
    }
}
