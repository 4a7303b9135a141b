namespace Melmebex.Core.Helpers
{
    /// <summary>
    /// Константы приложения
    /// </summary>
    public static class Consts
    {
        public const string MELMEBEX_SERVER_URL = "https://api.melmebex.example";
        public const string SETTINGS_FILE_NAME = "Settings.json";
        public const string LOGS_FOLDER_NAME = "Logs";
        public const string UPDATER_FOLDER_NAME = "Updater";
        public const string UPDATER_RELATIVE_PATH = UPDATER_FOLDER_NAME + "/Melmebex.Updater.exe";
        public const string APP_EXE_NAME = "Melmebex.Cashbox.exe";
        public const string ALL_EXT_IN_TEMP = "*.*";
        public const int NUMBER_OF_LOGS_TO_KEEP = 30;
        public const int SCAN_FOLDERS_INTERVAL_IN_MILLIS = 60 * 60 * 1000;

        /// <summary>
        /// Адрес формы фискализации на сервере (к нему добавляется id формы)
        /// </summary>
        public const string FISCALIZATION_URL = "api/devices/officeKKT/fiscalization/";

        /// <summary>
        /// Тип ПО терминала Syvenex (BankProcessingSettings.SoftwareType)
        /// </summary>
        public const string SYVENEX_NEWWAY = "NewWay";
        public const string SYVENEX_UNIPAY = "UniPay";

        /// <summary>
        /// Настройки печати слипа банковского терминала по умолчанию
        /// </summary>
        public static class BankProcessingSettings
        {
            public const int DEFAULT_SLIP_COUNT = 2;
            public const uint DEFAULT_PRINT_DELAY = 0;
        }
    }
}
