namespace Melmebex.FiscalRegister.ShtrihM.Properties
{
    /// <summary>
    /// Тексты журнала операций драйвера Штрих-М
    /// </summary>
    internal static class Resources
    {
        public const string _GetFnState = "Запрос состояния ФН";
        public const string _Registration = "Регистрация ККТ: ";
        public const string _PreRegistrationChecks = "Проверка перед регистрацией ККТ";
        public const string _ResetSettings = "Сброс настроек ККТ";
        public const string _SetDateTime = "Установка даты и времени {0}";
        public const string EndOperationLog = " - завершено";
    }
}
