namespace Melmebex.BankProcessing.Emulator
{
  /// <summary>
  /// Тексты журнала эмулятора банковского терминала
  /// </summary>
  internal static class LogTexts
  {
    public const string BankProcEmulatorCreated = "Создан эмулятор банковского терминала";
    public const string BankProcEmulatorInitStarted = "Инициализация эмулятора банковского терминала: startPeriodicPing={0}{1}";
    public const string BankProcEmulatorInitStartedSettings = ", настройки: ";
    public const string BankProcEmulatorInitError = "Ошибка инициализации эмулятора банковского терминала";
    public const string BankProcEmulatorPing = "Проверка связи с эмулятором банковского терминала";
    public const string BankProcEmulatorPingForced = " (принудительно)";
    public const string BankProcEmulatorPingResult = "Результат проверки связи: ";
    public const string BankProcEmulatorPingResultOk = "терминал доступен";
    public const string BankProcEmulatorPingResultError = "терминал недоступен";
    public const string BankProcEmulatorSale = "Оплата картой: {0}";
    public const string BankProcEmulatorSaleSuccessWarn = "Оплата не выполнена: сумма должна быть больше нуля";
    public const string BankProcEmulatorSaleError = "Неверная сумма оплаты";
    public const string BankProcEmulatorCancel = "Отмена оплаты картой: {0}";
    public const string BankProcEmulatorCancelSuccessWarn = "Отмена не выполнена: сумма должна быть больше нуля";
    public const string BankProcEmulatorCancelError = "Неверная сумма отмены";
    public const string BankProcEmulatorRefund = "Возврат оплаты картой: {0}";
    public const string BankProcEmulatorRefundSuccessWarn = "Возврат не выполнен: сумма должна быть больше нуля";
    public const string BankProcEmulatorRefundError = "Неверная сумма возврата";
    public const string BankProcEmulatorReport = "Отчёт эквайринга: тип {0}{1}";
    public const string BankProcEmulatorReportCommand = ", команда {0}";
    public const string BankProcEmulatorDoCheck = "Периодическая проверка эмулятора банковского терминала";
    public const string BankProcEmulatorPublishOperationChanged = "Событие операции: {0}, результат: {1}{2}";
    public const string BankProcEmulatorPublishOperationChangedCommand = ", команда {0}";
    public const string BankProcEmulatorConvert = "Действие эмулятора не задано";
    public const string BankProcEmulatorConvert1 = "Терминал не отвечает";
    public const string BankProcEmulatorConvert2 = "Одобрено";
    public const string BankProcEmulatorConvert3 = "Ошибка связи с терминалом";
  }
}
