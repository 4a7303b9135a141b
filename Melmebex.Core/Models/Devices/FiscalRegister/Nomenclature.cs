using Newtonsoft.Json;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Код маркировки позиции
    /// </summary>
    public class Nomenclature
    {
        [JsonProperty("initialCode")]
        public string InitialCode { get; set; }

        /// <summary>
        /// Результат проверки кода маркировки
        /// </summary>
        [JsonProperty("validationResult")]
        public Enums.Devices.FiscalRegister.eMarkingCodeOnlineValidationResult ValidationResult { get; set; }
    }
}
