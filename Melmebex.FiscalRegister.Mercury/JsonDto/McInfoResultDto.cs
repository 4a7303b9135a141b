/*
 * The nested mcInfo object of MarkFnCheckResponse, holding the integer mcType and the mcGoodsID
 * string.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class McInfoResultDto
    {
        [JsonProperty("mcType")]
        public int McType { get; set; }

        [JsonProperty("mcGoodsID")]
        public string McGoodsId { get; set; }
    }
}
