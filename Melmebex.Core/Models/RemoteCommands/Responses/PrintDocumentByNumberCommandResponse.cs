/*
 * Command asking for a document to be printed by its number.
 */
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class PrintDocumentByNumberCommandResponse : RemoteCommand
    {
        /// <summary>
        /// Unsigned, so the JSON value must be non-negative.
        /// </summary>
        [JsonProperty("fdNumber")]
        public uint FdNumber { get; set; }
    }
}
