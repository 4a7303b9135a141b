namespace Melmebex.Core.Helpers
{
    /// <summary>
    /// Имена файлов проекта в папке программы
    /// </summary>
    public static class ProjectFileNames
    {
        /// <summary>
        /// Результаты команд, которые не удалось отправить на сервер
        /// </summary>
        public const string RequestsFile = "Requests.json";
    }
}
