/*
 * User options read from JSON: whether to free the port after an operation, and settings for
 * checking time difference.
 */
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class UserSettings
    {
        [JsonProperty(PropertyName = "freePortAfterOperation")]
        public bool FreePortAfterOperation { get; set; }

        [JsonProperty(PropertyName = "checkTimeDifference")]
        public CheckTimeDifferenceInfo CheckTimeDifference { get; set; }
    }
}
