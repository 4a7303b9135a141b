/*
 * A response holding the driver, protocol and driver base version strings, plus a computed numeric
 * form of the driver version that is never serialized.
 */
using System;
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class DriverInfoResponse : ResponseBase
    {
        [JsonProperty("driverVer")]
        public string DriverVer { get; set; }

        [JsonProperty("protocolVer")]
        public string ProtocolVer { get; set; }

        [JsonProperty("driverBaseVer")]
        public string DriverBaseVer { get; set; }

        [JsonIgnore]
        public long? DriverVerNumeric
        {
            get
            {
                if (string.IsNullOrEmpty(DriverVer))
                    return null;

                long i;
                // Dots are stripped before parsing, so "1.2.30" becomes 1230; any other non-digit
                // character, such as a letter suffix, makes the result null.
                return long.TryParse(DriverVer.Replace(".", ""), out i) ? i : (long?)null;
            }
        }
    }
}
