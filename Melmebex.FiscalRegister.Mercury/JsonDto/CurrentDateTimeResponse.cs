/*
 * A response carrying the inherited result fields plus a dateTime value read with Json.NET's
 * default date parsing.
 */
using System;
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class CurrentDateTimeResponse:ResponseBase
    {
        [JsonProperty("dateTime")]
        public DateTime CurrentTime { get; set; }
    }
}
