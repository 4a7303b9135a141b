using System.IO;
using System.Runtime.CompilerServices;

namespace Melmebex.Core.Helpers
{
    /// <summary>
    /// Помощник журнала NLog
    /// </summary>
    public static class NLogHelper
    {
        /// <summary>
        /// Заголовок сообщения журнала: класс (файл) и метод, из которого он вызван
        /// </summary>
        public static string CreateHeaderMessage([CallerFilePath] string callerFilePath = "", [CallerMemberName] string callerMemberName = "")
        {
            return $"Ошибка в {Path.GetFileNameWithoutExtension(callerFilePath)}.{callerMemberName}";
        }
    }
}
