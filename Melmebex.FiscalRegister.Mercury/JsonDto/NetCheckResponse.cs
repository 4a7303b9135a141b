/*
 * A response with a completion flag and the nested onlineCheck object, which is deserialized into
 * NetCheckResultDto.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class NetCheckResponse : ResponseBase
    {
        [JsonProperty("isCompleted")]
        public bool IsCompleted { get; set; }

        [JsonProperty("onlineCheck")]
        public NetCheckResultDto NetCheckResult { get; set; }
    }
}
