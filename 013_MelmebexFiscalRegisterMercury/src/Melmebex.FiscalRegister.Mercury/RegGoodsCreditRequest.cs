using Newtonsoft.Json;
using Melmebex.Core.Entity;

namespace Melmebex.FiscalRegister.Mercury
{
    internal class RegGoodsCreditRequest : RegGoodsRequest
    {
        [JsonProperty("goodsNum")]
        public uint GoodsNum { get; set; }
    }
}
