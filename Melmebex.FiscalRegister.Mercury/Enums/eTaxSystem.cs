/*
 * Taxation systems numbered 0 to 5, each with a Russian name or abbreviation as its Description.
 * Zero is Osn, so a default-initialised value reads as Osn.
 */
using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Система налогообложения
    /// </summary>
    internal enum eTaxSystem
    {
        [Description("ОСН")]
        Osn = 0,
        [Description("УСН Доход")]
        UsnIncome = 1,
        [Description("УСН Доход-Расход")]
        UsnIncomeOutcome = 2,
        [Description("ЕНВД")]
        Envd = 3,
        [Description("ЕСН")]
        Esn = 4,
        [Description("патентная СН")]
        Patent = 5,
    }
}
