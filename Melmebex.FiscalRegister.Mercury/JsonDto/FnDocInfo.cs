using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class FnDocInfo
    {
        [JsonProperty("num")]
        public int Num { get; set; }
    }
}
