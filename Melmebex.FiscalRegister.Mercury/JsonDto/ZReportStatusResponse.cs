/*
 * Shift status holding the open flag, the number, a last-opening time read through the
 * DateTimeReadConverter alias, and an integer cash amount; it does not inherit ResponseBase.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CustomDateTimeConverter = Melmebex.FiscalRegister.Mercury.DateTimeReadConverter;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class ZReportStatusResponse
    {
        [JsonProperty("isOpen")]
        public Boolean IsOpen { get; set; }

        /// <summary>
        /// The JSON key is24Expired maps to IsExpired, so search by the key when tracing this flag.
        /// </summary>
        [JsonProperty("is24Expired")]
        public Boolean IsExpired { get; set; }

        [JsonProperty("num")]
        public int Num { get; set; }

        [JsonProperty("lastOpen"), JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime LastOpenDate { get; set; }

        [JsonProperty("cash")]
        public int CashInSafe { get; set; }
    }

}
