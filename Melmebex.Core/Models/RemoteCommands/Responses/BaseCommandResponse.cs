/*
 * Success flag and message shared by every RemoteCommand through inheritance.
 */
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class BaseCommandResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
