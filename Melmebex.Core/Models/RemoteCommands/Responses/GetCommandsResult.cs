/*
 * Wrapper for a JSON "commands" array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    /// <summary>
    /// The constraint lets any RemoteCommand subclass serve as the element type of the list.
    /// </summary>
    public class GetCommandsResult<T> where T : RemoteCommand
    {
        [JsonProperty("commands")]
        public List<T> Commands { get; set; }
    }
}
