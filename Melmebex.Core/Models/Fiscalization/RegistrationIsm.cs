using Newtonsoft.Json;

namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Оператор информационной системы маркировки
    /// </summary>
    public class RegistrationIsm
    {
        [JsonProperty("server")]
        public string Server { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }
    }
}
