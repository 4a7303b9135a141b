/*
 * Receipt item payload that also serializes a goods number under the JSON key goodsNum.
 */
using Newtonsoft.Json;
using RegGoodsRequest = Melmebex.FiscalRegister.Mercury.ReceiptItem;

namespace Melmebex.FiscalRegister.Mercury
{
    internal class RegGoodsCreditRequest : RegGoodsRequest
    {
        [JsonProperty("goodsNum")]
        public uint GoodsNum { get; set; }
    }
}
