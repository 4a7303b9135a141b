/*
 * The nested onlineCheck result inside NetCheckResponse. It declares its own result and
 * description instead of inheriting ResponseBase, so IsLastResultOk and ErrorText do not exist
 * here, and codes stay raw integers apart from the mcCheckResult boolean.
 */
using Newtonsoft.Json;
using Melmebex.FiscalRegister.Mercury.Enums;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class NetCheckResultDto
    {
        /// <summary>
        /// The JSON result code lands in a property named McResult, which shares its name with the
        /// McResult class used by CorrectedData.
        /// </summary>
        [JsonProperty("result")]
        public int McResult { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("processingResult")]
        public int ProcessingResult { get; set; }

        [JsonProperty("mcCheckResult")]
        public bool IsMcCheckSuccess { get; set; }

        [JsonProperty("plannedStatusCheckResult")]
        public int PlannedStatusCheckResult { get; set; }

        [JsonProperty("mcCheckResultRaw")]
        public int McCheckResultRaw { get; set; }

        [JsonProperty("correctedData")]
        public McResult CorrectedData { get; set; }
    }
}
