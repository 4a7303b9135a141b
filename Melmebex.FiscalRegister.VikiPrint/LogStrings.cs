/// <summary>
/// Тексты журнала отчётов и операций с наличными
/// </summary>
internal static class LogStrings
{
    public const string PrintDocumentByNumberNo = "PrintDocumentByNumber: {0}";
    public const string CashIncome = "CashIncome: {0}, кассир {1}, ИНН {2}";
    public const string CashOutcome = "CashOutcome: {0}, кассир {1}, ИНН {2}";
    public const string FullStatusLog = "GetFullInformation: {0}";
    public const string GetFullInformation = "GetFullInformation";
    public const string PrintedDocument = "Копия документа: ";
    public const string NotificationErrorDuringExecution = "Ошибка при выполнении команды: ";
    public const string NotificationErrorCashOutcome = "Ошибка выплаты";
    public const string NotificationErrorUnknown = "Неизвестная ошибка";
    public const string NotificationErrorGettingFull = "Ошибка получения сведений о ККТ: ";

    public static string FormatString(this string format, params object[] args) => string.Format(format, args);
}

/// <summary>
/// Тексты печати документа
/// </summary>
internal static class msg
{
    public const string print_failed_to_init_print_message = "Не удалось открыть документ для печати";
    public const string fr_fail_to_get_lines = "Не удалось прочитать документ, попытка";
}
