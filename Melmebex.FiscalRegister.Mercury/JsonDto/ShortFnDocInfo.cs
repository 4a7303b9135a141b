/*
 * The number and dateTime of a document, used by StatusResponse for lastDoc; the date goes through
 * the DateTimeReadConverter alias instead of default parsing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CustomDateTimeConverter = Melmebex.FiscalRegister.Mercury.DateTimeReadConverter;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class ShortFnDocInfo
    {
        [JsonProperty("num")]
        public int Num { get; set; }

        [JsonProperty("dateTime"), JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime DateTime { get; set; }
    }
}
