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
    }
}
