using Newtonsoft.Json;

namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Оператор фискальных данных
    /// </summary>
    public class RegistrationOfd
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("inn")]
        public string Inn { get; set; }

        [JsonProperty("dns")]
        public string Dns { get; set; }

        [JsonProperty("server")]
        public string Server { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }
    }
}
