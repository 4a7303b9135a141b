using System;

namespace Melmebex.Core.Models.Devices.Emulator
{
    /// <summary>
    /// Print starts as true, so a sender must set it to false explicitly to report the command as
    /// not running.
    /// </summary>
    public class EmulatorEventArgs : EventArgs
    {
        #region PROPERTIES

        /// <summary>
        /// Текст для печати
        /// </summary>
        public String Data { get; set; }
        /// <summary>
        /// Выполняется ли текущая команда
        /// </summary>
        public Boolean Print { get; set; } = true;

        /// <summary>
        /// Если в результате команды возникли ошибки
        /// </summary>
        public String Error { get; set; }

        #endregion
    }
}
