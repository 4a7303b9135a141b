/*
 * Three optional integer thresholds read from JSON; unlike the command classes, it is no
 * RemoteCommand.
 */
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class CheckTimeDifferenceInfo
    {
        /// <summary>
        /// Nullable, so a missing key stays null and can be told apart from an explicit 0.
        /// </summary>
        [JsonProperty("autosetFrom")]
        public int? AutosetFrom { get; set; }
        [JsonProperty("autosetTo")]
        public int? AutosetTo { get; set; }
        [JsonProperty("blockAfter")]
        public int? BlockAfter { get; set; }
    }
}
