using Newtonsoft.Json;

namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Сервер обновления ключей проверки
    /// </summary>
    public class RegistrationOkp
    {
        [JsonProperty("server")]
        public string Server { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }
    }
}
