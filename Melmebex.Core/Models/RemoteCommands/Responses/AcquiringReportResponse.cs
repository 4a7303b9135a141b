/*
 * Acquiring report command adding a report kind to the bank processing fields.
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.BankProcessing;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class AcquiringReportResponse : BaseBankProcessingCommand
    {
        /// <summary>
        /// Declares its own "type" key, typed as eAcquiringReportType rather than a pay type.
        /// </summary>
        [JsonProperty("type")]
        public eAcquiringReportType Type { get; set; }
    }
}
