/*
 * The object read from NetCheckResultDto's correctedData field; unlike McInfoResultDto, it maps
 * mcType to McProductType and adds processingMode.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class McResult
    {
        [JsonProperty("mcType")]
        public int McProductType { get; set; }

        [JsonProperty("mcGoodsID")]
        public string McGoodsID { get; set; }

        [JsonProperty("processingMode")]
        public int ProcessingMode { get; set; }
    }
}
