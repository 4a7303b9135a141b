/*
 * Alert bits whose Description attributes carry Russian text for each alert. The three reserved
 * bits have no text, and FnReplaceRequired and FnResourceExhausted repeat the first two bits.
 */
using System;
using System.ComponentModel;

[Flags]
internal enum FiscalAlert
{
    [Description("Срочная замена КС (до окончания срока действия 3 дня)")]
    ReplacementDue = 1,

    [Description("Исчерпание ресурса КС (до окончания срока действия 30 дней)")]
    ResourceExhausted = 2,

    [Description("Переполнение памяти ФН (Архив ФН заполнен на 90 %)")]
    MemoryFull = 4,

    [Description("Превышено время ожидания ответа ОФД")]
    OfdTimeout = 8,

    Reserved16 = 16,

    Reserved32 = 32,

    Reserved64 = 64,

    [Description("Критическая ошибка ФН")]
    CriticalFnError = 128,

    FnReplaceRequired = ReplacementDue,

    FnResourceExhausted = ResourceExhausted,
}
