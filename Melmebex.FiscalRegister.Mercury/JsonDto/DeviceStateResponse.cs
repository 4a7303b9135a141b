/*
 * Maps a device state JSON reply onto ResponseBase's result code and description plus identifier
 * strings, version strings, the current date and time, and the cpl and dpl values. The version
 * fields stay raw strings here; nothing in this class parses them.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using HumanDateTimeJsonConverter = Melmebex.FiscalRegister.Mercury.DateTimeReadConverter;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class DeviceStateResponse : ResponseBase
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("kktNum")]
        public string KktNum { get; set; }

        [JsonProperty("fnNum")]
        public string FnNum { get; set; }

        [JsonProperty("ffdFnVer")]
        public string FfdFnVer { get; set; }

        [JsonProperty("ffdKktVer")]
        public string FfdKktVer { get; set; }

        [JsonProperty("ffdTotalVer")]
        public string FfdTotalVer { get; set; }

        [JsonProperty("programVer")]
        public string ProgramVer { get; set; }

        [JsonProperty("programDate")]
        public string ProgramDate { get; set; }

        /// <summary>
        /// Unlike CurrentDateTimeResponse, this dateTime goes through the DateTimeReadConverter
        /// alias instead of Json.NET's default date parsing.
        /// </summary>
        [JsonProperty("dateTime"), JsonConverter(typeof(HumanDateTimeJsonConverter))]
        public DateTime CurrentTime { get; set; }

        [JsonProperty("cpl")]
        public UInt32[] Cpl { get; set; }

        /// <summary>
        /// This is nullable, so a missing or null dpl stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("dpl")]
        public int? Dpl { get; set; }
    }
}
