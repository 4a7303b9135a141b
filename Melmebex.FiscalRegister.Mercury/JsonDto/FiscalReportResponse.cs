/*
 * A response carrying the shift number, fiscal document number and fiscal sign alongside the
 * inherited result code and description.
 */
using System;
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class FiscalReportResponse : ResponseBase
    {
        [JsonProperty("shiftNum")]
        public UInt32 ShiftNumber { get; set; }

        [JsonProperty("fiscalDocNum")]
        public UInt32 FiscalDocNum { get; set; }

        [JsonProperty("fiscalSign")]
        public string FiscalSign { get; set; }
    }
}
