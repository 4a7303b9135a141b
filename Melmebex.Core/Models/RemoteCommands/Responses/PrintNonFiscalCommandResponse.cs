/*
 * Non-fiscal print command carrying text together with its layout options.
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class PrintNonFiscalCommandResponse : RemoteCommand
    {
        /// <summary>
        /// The text itself; alignment, wrap mode and font number decide how it is laid out.
        /// </summary>
        [JsonProperty("text")]
        public string Text { get; set; }
        [JsonProperty("alignment")]
        public eAlignType Alignment { get; set; }
        [JsonProperty("wrap")]
        public eWrapType Wrap { get; set; }
        /// <summary>
        /// A bare unsigned number with no enum, so its range isn't checked here.
        /// </summary>
        [JsonProperty("font")]
        public uint Font { get; set; }
    }
}
