using System;
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Основание для чека коррекции
    /// </summary>
    public class CorrectionInfo
    {
        [JsonProperty("correctionType")]
        public eCheckCorrectionType CorrectionType { get; set; }

        [JsonProperty("correctionBaseNumber")]
        public string CorrectionBaseNumber { get; set; }

        [JsonProperty("correctionBaseDocDate")]
        public DateTime CorrectionBaseDocDate { get; set; }
    }
}
