/*
 * The nested object in MarkFnCheckResponse's fnCheck field: a check result read into
 * eFnMarkCheckResult and a validity flag, with no result code of its own.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Melmebex.FiscalRegister.Mercury.Enums;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class FnCheckResultDto
    {
        [JsonProperty("checkResult")]
        public eFnMarkCheckResult CheckResult { get; set; }

        [JsonProperty("isValid")]
        public bool IsValid { get; set; }
    }
}
