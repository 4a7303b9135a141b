namespace Melmebex.Core.Models.Devices
{
    /// <summary>
    /// Общие настройки подключения устройства
    /// </summary>
    public class BaseDeviceSettings
    {
        /// <summary>
        /// Освобождать порт после каждой операции
        /// </summary>
        public bool ReleaseConnection { get; set; }
    }
}
