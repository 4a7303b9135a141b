/*
 * A shared base for responses that report shift and receipt numbers; CheckResponse extends it with
 * fiscal document fields.
 */
using System;
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class DocumentNumbersResponse : ResponseBase
    {
        [JsonProperty("shiftNum")]
        public UInt32 ShiftNumber { get; set; }

        [JsonProperty("checkNum")]
        public UInt32 ReceiptNumber { get; set; }
    }
}
