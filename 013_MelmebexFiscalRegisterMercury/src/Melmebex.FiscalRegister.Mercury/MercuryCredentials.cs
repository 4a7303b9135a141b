using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury
{
    internal class MercuryCredentials : BaseResponse
    {
        [JsonProperty("fiscalDocNum")]
        public uint FiscalDocNumber { get; set; }

        [JsonProperty("fiscalSign")]
        public string FiscalSign { get; set; }
    }
}
