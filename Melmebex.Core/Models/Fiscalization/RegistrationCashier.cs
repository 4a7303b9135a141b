using Newtonsoft.Json;

namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Кассир, проводящий регистрацию
    /// </summary>
    public class RegistrationCashier
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("vatin")]
        public string Vatin { get; set; }
    }
}
