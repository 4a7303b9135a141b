/*
 * Wraps a list of command results so Newtonsoft.Json serializes them under the "results" key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
    public class CommandsResultRequest
    {
        [JsonProperty("results")]
        public List<BaseCommandRequest> Results { get; set; }

        public CommandsResultRequest()
        {
        }
    }
}
