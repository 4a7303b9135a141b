using System.ComponentModel;

namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Признак агента по предмету расчёта (тег 1222)
    /// </summary>
    public enum eAgentTaskSign
    {
        [Description("Нет")]
        NONE,
        [Description("Банковский платёжный агент")]
        BANK_AGENT,
        [Description("Банковский платёжный субагент")]
        BANK_SUBAGENT,
        [Description("Платёжный субагент")]
        PAYMENT_SUBAGENT,
        [Description("Банковский платёжный субагент (платёж)")]
        BANK_PAYMENT_SUBAGENT
    }
}
