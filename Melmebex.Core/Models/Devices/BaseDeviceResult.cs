namespace Melmebex.Core.Models.Devices
{
    /// <summary>
    /// Базовый результат операции устройства
    /// </summary>
    public class BaseDeviceResult
    {
        /// <summary>
        /// Текст ошибки (пусто - операция выполнена)
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Считать операцию успешной несмотря на текст ошибки
        /// </summary>
        public bool ForcedSuccess { get; set; }

        /// <summary>
        /// Операция выполнена
        /// </summary>
        public bool Success => ForcedSuccess || string.IsNullOrEmpty(Error);
    }
}
