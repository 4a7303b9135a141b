/*
 * Reports a fiscal register's unsent fiscal-document backlog from an OFD exchange status result.
 * It adds three nullable fields to whatever the base fiscal-operation constructor takes from the
 * same result and command id. The parameterless constructor is there for deserialization.
 */
using System;
using Newtonsoft.Json;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
    public class CurrentStateReportResult : BaseFiscalOperationRequest
    {
        public CurrentStateReportResult()
        {
        }

        /// <summary>
        /// The result argument is read directly once the base constructor returns, so it must not
        /// be null.
        /// </summary>
        public CurrentStateReportResult(OfdExchangeStatusResult result, Guid? commandId)
            : base(result, commandId)
        {
            FdUnsendFirstNumber = result.FdUnsendFirstNumber;
            FdUnsendCount = result.FdUnsendCount;
            FdUnsendFirstAt = result.FdUnsendFirstAt;
        }

        [JsonProperty("fdUnsendFirstNumber")]
        public uint? FdUnsendFirstNumber { get; set; }

        [JsonProperty("fdUnsendCount")]
        public uint? FdUnsendCount { get; set; }

        /// <summary>
        /// This stays null if the status result gave no date for the oldest unsent document.
        /// </summary>
        [JsonProperty("fdUnsendFirstAt")]
        public DateTime? FdUnsendFirstAt { get; set; }
    }
}
