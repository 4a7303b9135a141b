using System;
using System.ComponentModel;

namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Системы налогообложения (тег 1062)
    /// </summary>
    [Flags]
    public enum eTaxationType
    {
        [Description("Не определена")]
        Undefined = 0,
        [Description("ОСН")]
        Osn = 1,
        [Description("УСН доход")]
        UsnIncome = 2,
        [Description("УСН доход - расход")]
        UsnIncomeOutcome = 4,
        [Description("ЕНВД")]
        Envd = 8,
        [Description("ЕСХН")]
        Esn = 16,
        [Description("Патент")]
        Patent = 32
    }
}
