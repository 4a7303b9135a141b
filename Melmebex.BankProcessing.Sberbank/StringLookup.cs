using System.Collections.Generic;

namespace Melmebex.BankProcessing.Sberbank
{
    /// <summary>
    ///     Таблица строк журнала: форматы вывода структур ответа терминала
    /// </summary>
    internal static class StringLookup
    {
        private static readonly Dictionary<int, string> Strings = new Dictionary<int, string>
        {
            { 33193, "AuthAnswer:" },
            { 33024, " TType={0}" },
            { 33137, " Amount={0}" },
            { 32955, " RCode={0}" },
            { 32942, " AMessage={0}" },
            { 32926, " CType={0}" },
            { 32909, " Check={0}" },
            { 33254, "AuthAnswer6:" },
            { 33727, " AuthCode={0}" },
            { 33711, " CardID={0}" },
            { 33693, " ErrorCode={0}" },
            { 33676, " TransDate={0}" },
            { 33791, " TransNumber={0}" },
            { 33768, " RRN={0}; " },
            { 33160, "Операция {0}: " },
            { 38244, "Не удалось освободить память по указателю {0}" }
        };

        public static string gl(int id)
        {
            return Strings.TryGetValue(id, out var value) ? value : " {0}";
        }
    }
}
