/*
 * A status object read from the status, fnNum, lastDoc and unsignedDocs fields, with no result
 * code because it does not inherit ResponseBase. The unsignedDocs field maps onto UnsentDocsInfo
 * through a using alias named UnsignedDocsInfo.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Melmebex.FiscalRegister.Mercury.Enums;
using UnsignedDocsInfo = Melmebex.FiscalRegister.Mercury.UnsentDocsInfo;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class StatusResponse
    {
        [JsonProperty("status")]
        public eFnStatus FnStatus { get; set; }

        [JsonProperty("fnNum")]
        public string FnNum { get; set; }

        [JsonProperty("lastDoc")]
        public ShortFnDocInfo LastDoc { get; set; }

        [JsonProperty("unsignedDocs")]
        public UnsignedDocsInfo UnsignedDocsInfo { get; set; }
    }
}
