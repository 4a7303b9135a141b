using System.Collections.Generic;

namespace Melmebex.BankProcessing.Emulator
{
  /// <summary>
  /// Таблица строк эмулятора банковского терминала
  /// </summary>
  internal static class StringTable
  {
    private static readonly Dictionary<int, string> Strings = new Dictionary<int, string>
    {
      { 12607, "Настройки эмулятора банковского терминала не заданы" },
      { 12834, "dd.MM.yyyy HH:mm:ss" },
      { 12893, "Отчёт сформирован" },
      { 12972, ", команда {0}" },
      { 13160, "Событие сверки итогов: результат: {0}, событие: {1}{2}" },
      { 13654, "Служебный возврат" },
      { 13692, "Отмена операции" },
      { 13717, "Валюта:" },
      { 13793, "RUB" },
      { 13753, "Отчёт сформирован полностью" }
    };

    public static string LookupString(int id)
    {
      return Strings.TryGetValue(id, out var value) ? value : string.Empty;
    }
  }
}
