/*
 * Extends FnDocInfo with the FnNum string and a dateTime value read through the
 * DateTimeReadConverter alias instead of Json.NET's default date parsing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using HumanDateTimeJsonConverter = Melmebex.FiscalRegister.Mercury.DateTimeReadConverter;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class LastFnDocInfo : FnDocInfo
    {
        [JsonProperty("fnNum")]
        public string FnNum { get; set; }

        [JsonProperty("dateTime"), JsonConverter(typeof(HumanDateTimeJsonConverter))]
        public DateTime LastFnDocDate { get; set; }
    }
}
