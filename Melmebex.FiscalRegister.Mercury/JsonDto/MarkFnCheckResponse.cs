/*
 * Combines the fnCheck object as FnCheckResultDto and mcInfo as McInfoResultDto with an offline
 * mode flag; either object stays null when absent from the JSON.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class MarkFnCheckResponse : ResponseBase
    {
        [JsonProperty("fnCheck")]
        public FnCheckResultDto FnCheckResult { get; set; }

        [JsonProperty("mcInfo")]
        public McInfoResultDto McInfo { get; set; }

        [JsonProperty("isOfflineMode")]
        public bool IsOfflineMode { get; set; }
    }
}
