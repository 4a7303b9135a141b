using Newtonsoft.Json;

namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Регистрационные данные ККТ
    /// </summary>
    public class RegistrationDevice
    {
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("registrationNumber")]
        public string RegistrationNumber { get; set; }

        [JsonProperty("fnNumber")]
        public string FnNumber { get; set; }
    }
}
