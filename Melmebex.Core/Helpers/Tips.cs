namespace Melmebex.Core.Helpers
{
    /// <summary>
    /// Подсказки пользователю по тексту ошибки устройства.
    /// Заголовки сравниваются с текстом ошибки в верхнем регистре.
    /// </summary>
    public static class Tips
    {
        public const string ERROR_FORMAT_STYLE_TITLE = "НЕВЕРНЫЙ ФОРМАТ";
        public const string ERROR_FORMAT_STYLE_MESSAGE = "Неверный формат данных команды. Проверьте значения, переданные в команде.";
        public const string TIME_SYNCHRONIZATION_ERROR_TITLE = "РАСХОЖДЕНИЕ ВРЕМЕНИ";
        public const string TIME_SYNCHRONIZATION_MESSAGE = "Время ККТ отличается от времени компьютера. Синхронизируйте время ККТ.";
        public const string INTERNET_CONNECTION_MESSAGE = "Нет связи с банком. Проверьте подключение к интернету.";
        public const string DIGIT_ONLY_MESSAGE = "Допускаются только цифры";
        public const string ERROR_REGISTER_IS_PROHIBITED_TITLE = "Регистрация запрещена";
        public const string ERROR_REGISTER_IS_PROHIBITED_MESSAGE = "Регистрация ККТ с этими параметрами запрещена. Проверьте параметры заявки.";
        public const string ERROR_REGISTER_TAX_TITLE = "Неверная система налогообложения";
        public const string ERROR_REGISTER_TAX_MESSAGE = "Система налогообложения не соответствует параметрам регистрации ККТ.";
        public const string ERROR_REGISTER_CASHIER_INN_TITLE = "Неверный ИНН кассира";
        public const string ERROR_REGISTER_CASHIER_INN_MESSAGE = "Укажите корректный ИНН кассира (12 цифр).";
        public const string ERROR_REGISTER_CASHIER_NAME_TITLE = "Неверное имя кассира";
        public const string ERROR_REGISTER_CASHIER_NAME_MESSAGE = "Укажите имя кассира (не более 64 символов).";
        public const string ERROR_REGISTER_AUTO_MODE_TITLE = "Неверный автоматический режим";
        public const string ERROR_REGISTER_AUTO_MODE_MESSAGE = "Признак автоматического режима не соответствует параметрам регистрации ККТ.";
        public const string ERROR_REGISTER_OFFLINE_MODE_TITLE = "Неверный автономный режим";
        public const string ERROR_REGISTER_OFFLINE_MODE_MESSAGE = "Признак автономного режима не соответствует параметрам регистрации ККТ.";
    }

    /// <summary>
    /// Ошибка: неверный адрес расчётов
    /// </summary>
    public static class NewAddressData
    {
        public const string ERROR_TITLE = "Неверный адрес расчётов";
    }

    /// <summary>
    /// Ошибка: неверная цена или номенклатура
    /// </summary>
    public static class NewPriceOrNomenclature
    {
        public const string ERROR_TITLE = "Неверная цена или номенклатура";
    }

    /// <summary>
    /// Ошибка: смена превысила 24 часа
    /// </summary>
    public static class ShiftExpired
    {
        public const string ERROR_TITLE = "Смена превысила 24 часа";
    }

    /// <summary>
    /// Тексты ошибок банковских терминалов
    /// </summary>
    public static class eBankProcessingErrors
    {
        public static class eMirAcceptor
        {
            public const string errDialogConnect = "Ошибка соединения с хостом";
        }
    }
}
