/*
 * Shift open or close command that adds a print flag.
 */
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class OpenCloseShiftCommandResponse : CashierInfoBase
    {
        /// <summary>
        /// Stays false when the JSON has no "print" key.
        /// </summary>
        [JsonProperty("print")]
        public bool Print { get; set; } = false;
    }
}
