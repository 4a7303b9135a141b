namespace Melmebex.Core.Models.Devices
{
    /// <summary>
    /// Результат опроса (инициализации) устройства
    /// </summary>
    public class PollDeviceInfo : BaseDeviceResult
    {
        /// <summary>
        /// Устройство доступно
        /// </summary>
        public bool Result { get; set; }
    }
}
