using System.Collections.Generic;

namespace Melmebex.FiscalRegister.ShtrihM
{
    /// <summary>
    /// Строковые ресурсы драйвера Штрих-М по номеру
    /// </summary>
    internal static class ResourceStringLoader
    {
        private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
        {
            { 85, "Не удалось преобразовать {0} в число" },
            { 412, "Ошибка закрытия смены: " },
            { 767, "1.2" },
            { 3341, "строковое" },
            { 3345, "числовое" },
            { 3367, "Поле {0}: {1}" },
            { 3795, "1" },
            { 3958, "Режим после отрезки чека: {0} - {1}" },
            { 3971, "Режим после допечатывания: {0} - {1}" },
            { 7241, "Выплата наличных" },
            { 7362, "Внесение наличных" },
        };

        public static string GetString(int id) => strings[id];
    }
}
