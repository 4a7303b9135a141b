/*
 * Builds the request sent after a shift is closed, adding the shift operations to the common
 * fiscal document fields.
 */
using Newtonsoft.Json;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using System;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
    public class CloseShiftRequest : BaseFiscalOperationRequest
    {
        public CloseShiftRequest()
                : base()
        {
        }

        /// <summary>
        /// The base constructor fills the common fields from the result cast to
        /// FiscalRegisterDocumentResult, so only ShiftOperations is copied here.
        /// </summary>
        public CloseShiftRequest(CloseShiftResult result, Guid commandId)
                : base((FiscalRegisterDocumentResult)result, commandId)
        {
            ShiftOperations = result.ShiftOperations;
        }

        [JsonProperty(PropertyName = "shiftOperations")]
        public ShiftOperations ShiftOperations { get; set; }

        /// <summary>
        /// Returns the JSON form produced by the ToJson helper.
        /// </summary>
        public override string ToString()
            => this.ToJson(false, false, false, true);
    }
}
