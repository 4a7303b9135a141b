/*
 * Outcome of a marking-code check: 0 for success and 1 to 4 for failure reasons, each with a
 * Russian Description text.
 */
using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    internal enum eFnMarkCheckResult
    {
        [Description("Успех")]
        Success = 0,
        [Description("Код не соответствует типу")]
        IncorrectType=1,
        [Description("Нет ключей")]
        NoKeys=2,
        [Description("Нет L- и GS- идентификации")]
        NoGSIdentification = 3,
        [Description("Другая ошибка проверки кода")]
        OtherCheckError= 4
    }
}
