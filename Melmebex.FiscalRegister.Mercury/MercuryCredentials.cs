/*
 * JSON reply model that adds the fiscal document number (fiscalDocNum) and fiscal sign
 * (fiscalSign) to the base response fields.
 */
using Newtonsoft.Json;
using BaseResponse = Melmebex.FiscalRegister.Mercury.JsonDto.ResponseBase;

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
