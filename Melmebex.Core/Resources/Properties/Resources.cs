namespace Melmebex.Core.Resources.Properties
{
    /// <summary>
    /// Тексты ошибок операций фискального регистратора
    /// </summary>
    public static class Resources
    {
        public const string OperationFrError = "Ошибка выполнения операции ФР: ";
        public const string ErrorFnOperation = "Ошибка операции ФН: ";
        public const string RegistrationFrError = "Ошибка %type%: ";
        public const string PreregistrationCheck = "Ошибка проверки перед регистрацией ККТ: ";
        public const string FrOperationProtocol = "Установка даты и времени ФР: ";
        public const string SetDateTimeError = "Ошибка установки даты и времени ФР: ";
    }
}
