/*
 * Holds a deserialized receipt response: the inherited shift and receipt numbers plus the fiscal
 * document number and fiscal sign.
 */
using System;
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Mercury.JsonDto
{
    class CheckResponse : DocumentNumbersResponse
    {
        [JsonProperty("fiscalDocNum")]
        public UInt32 FiscalDocNum { get; set; }

        [JsonProperty("fiscalSign")]
        public string FiscalSign { get; set; }
    }
}
