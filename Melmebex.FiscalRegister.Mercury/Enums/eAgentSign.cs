/*
 * Agent kinds numbered 0 to 6, each with a Russian display text in its Description attribute. The
 * integer values are explicit, so reordering members leaves them unchanged.
 */
using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Признак агента 
    /// </summary>
    internal enum eAgentSign
    {
        [Description("Банковский платежный агент")]
        BankPayingAgent = 0,
        [Description("Банковский платежный субагент")]
        BankPayingSubagent = 1,
        [Description("Платежный агент")]
        PayingAgent = 2,
        [Description("Платежный субагент")]
        PayingSubagent = 3,
        [Description("Поверенный")]
        Attorney = 4,
        [Description("Комиссионер")]
        ComissionAgent = 5,
        [Description("Другой агент")]
        OtherAgent = 6
    }
}
