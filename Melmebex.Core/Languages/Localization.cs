namespace Melmebex.Core.Languages
{
    /// <summary>
    /// Локализованные тексты сообщений
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// {0} - исходный json, {1} - тип, в который он не разобрался
        /// </summary>
        public static string CorruptedJsonMsg = "Не удалось разобрать json {0} в тип {1}";

        public static string NoValueMsg = "Значение не задано";
    }
}
