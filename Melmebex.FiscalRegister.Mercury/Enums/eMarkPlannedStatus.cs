using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Признак планируемого статуса экземпляра товара (для табачной продукции, обуви, молочной продукции, лекарств, упакованной воды, медицинских изделий, фотокамер и ламп-вспышек)
    /// </summary>
    internal enum eMarkPlannedStatus
    {
        [Description("Отпущен, штука")]
        SoldPcs = 1,
        [Description("Продажа в рамках мер оценки соответствия обязательным требованиям, штука")]
        InProgressMeasure = 2,
        [Description("Возвращен, штука")]
        ReturnedPcs = 3,
        [Description("Возвращен частично в рамках мер оценки соответствия обязательным требованиям, отгружен, штука (для медицинских изделий)")]
        ReturnedParticallyMeasure = 4,
        /// <summary>
        /// This value stands apart from the 1 to 4 run. No member is zero, so
        /// default(eMarkPlannedStatus) is not a named status.
        /// </summary>
        [Description("Не определен (статус не менялся)")]
        NotChanged = 0xFF
    }
}
