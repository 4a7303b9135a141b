using System;

namespace Melmebex.Core.Models.EventModels
{
    /// <summary>
    /// Сведения о загруженном обновлении
    /// </summary>
    public class UpdateInfo : EventArgs
    {
        /// <summary>
        /// Предложить пользователю установить обновление
        /// </summary>
        public bool ShowDialog { get; set; }

        /// <summary>
        /// Версия обновления
        /// </summary>
        public string Version { get; set; }
    }
}
