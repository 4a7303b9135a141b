using System.ComponentModel;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Признак печати отчета без гашения
    /// </summary>
    internal enum eReportCode
    {
        /// <summary>
        /// Печать X-отчета 
        /// </summary>
        [Description("Печать X-отчета по секциям")]
        XReport = 1,
        /// <summary>
        /// Печать X-отчета 
        /// </summary>
        [Description("Печать X-отчета по операциям")]
        XReportNew = 5
    }
}
