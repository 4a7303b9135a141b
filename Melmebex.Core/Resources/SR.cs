namespace Melmebex.Core.Resources
{
    /// <summary>
    /// Тексты сообщений фискальных регистраторов
    /// </summary>
    public static class SR
    {
        public const string FiscalRegister_Message_StampCheckingInfo = "Проверка кода маркировки: ";
        public const string FiscalRegister_Error_DateOpetated = "Дату и время можно установить только при закрытой смене";
        public const string Device_ShtrizhM_Error_UnderstandingWithDateTimeOnDevice_Exception = "Ошибка установки даты и времени ККТ Штрих-М";
        public const string Error_Prefix = "Ошибка: ";
        public const string FiscalRegister_Result_Reregistration = "перерегистрации ККТ";
        public const string FiscalRegister_Result_NewFiscalStoreRegistration = "перерегистрации ККТ в связи с заменой ФН";
        public const string FiscalRegister_Result_Default = "регистрации ККТ";
        public const string Device_Message_Disconnection = "Отключение от устройства";
        public const string Device_ShtrizhM_Error_Disconnect_Exception = "Ошибка отключения от ККТ Штрих-М";
        public const string Device_ShtrizhM_Error_Dispose_Exception = "Ошибка освобождения ККТ Штрих-М";
    }
}
