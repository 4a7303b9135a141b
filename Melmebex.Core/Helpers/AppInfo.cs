namespace Melmebex.Core.Helpers
{
    /// <summary>
    /// Сведения о приложении
    /// </summary>
    public static class AppInfo
    {
        /// <summary>
        /// Папка загруженных обновлений во временной папке системы
        /// </summary>
        public const string TempFolderName = "Melmebex";
    }
}
