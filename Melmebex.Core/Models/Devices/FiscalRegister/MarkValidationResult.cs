using System.Collections.Generic;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Результат проверки кодов маркировки
    /// </summary>
    public class MarkValidationResult : BaseFiscalRegisterResult
    {
        public Dictionary<string, eMarkingCodeOnlineValidationResult> ValidationResultDictionary { get; set; } = new Dictionary<string, eMarkingCodeOnlineValidationResult>();
    }
}
