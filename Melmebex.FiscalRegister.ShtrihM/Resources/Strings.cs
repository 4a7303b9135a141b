namespace Melmebex.FiscalRegister.ShtrihM.Resources
{
    /// <summary>
    /// Шаблоны сообщений журнала при поиске чеков и передаче тегов
    /// </summary>
    internal static class Strings
    {
        public const string GetReceipt_ = "Поиск чека по команде {0}";
        public const string GetReceipt_FNGetStatus_ = "Ошибка запроса статуса ФН: ";
        public const string GetReceipt_LoopStart = "Чтение ФД {0}, осталось попыток {1}";
        public const string GetReceipt_LoopNoReceiptInfo = "Нет данных чека в ФД {0}: {1}";
        public const string GetReceipt_LoopEnd = "Чек по команде {0} найден: {1}";
        public const string GetReceipt_NoInfoWereGettedByCommandId = "Чек по команде {0} не найден";
        public const string GetReceipt_Error = "Ошибка поиска чека по команде {0}";
        public const string ReceiptQueryTlv_InputDataContainsNoData = "ФД {0}: нет идентификатора команды в теге 1084";
        public const string GetReceipt_GetSaleResultFromTlv = "Ошибка разбора тега {0}: {1} ({2})";
        public const string FNSendSectionBeginTlv_ = "Передача составного тега {0}: {1}, в операцию: {2}";
        public const string FNSendSTLVData = "Составной тег {0}";
        public const string GetMarks_4Gs1NotMatch = "Код маркировки {0} не GS1, проверка не выполняется";
        public const string GetMarks_Err = "Код маркировки не принят: ";
    }
}
