/*
 * A shift state object with an open flag, shift number and goods quantity; it does not inherit
 * ResponseBase, so it has no result code or description.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class ShiftResponse
    {
        [JsonProperty("isOpen")]
        public Boolean IsOpen { get; set; }

        [JsonProperty("num")]
        public int Num { get; set; }

        [JsonProperty("goodsQty")]
        public int GoodsQty { get; set; }
    }
}
