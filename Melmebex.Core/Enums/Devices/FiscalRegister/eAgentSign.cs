using System;
using System.ComponentModel;

namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Признак агента (тег 1057)
    /// </summary>
    [Flags]
    public enum eAgentSign
    {
        [Description("Не агент")]
        Undefined = 0,
        [Description("Банковский платёжный агент")]
        BankPayingAgent = 1,
        [Description("Банковский платёжный субагент")]
        BankPayingSubagent = 2,
        [Description("Платёжный агент")]
        PayingAgent = 4,
        [Description("Платёжный субагент")]
        PayingSubagent = 8,
        [Description("Поверенный")]
        Attorney = 16,
        [Description("Комиссионер")]
        CommissionAgent = 32,
        [Description("Агент")]
        Agent = 64
    }
}
