/*
 * Describes one element of a print slip as read from JSON: its kind, text, alignment, wrapping,
 * font number, an optional barcode type and a cut flag.
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class PrintSlipItem
    {
        [JsonProperty(PropertyName = "type")]
        public ePrintType Type { get; set; }

        [JsonProperty(PropertyName = "content")]
        public string Content { get; set; }

        [JsonProperty(PropertyName = "alignment")]
        public eAlignType Alignment { get; set; }

        [JsonProperty(PropertyName = "wrap")]
        public eWrapType Wrap { get; set; }

        [JsonProperty(PropertyName = "font")]
        public uint Font { get; set; }

        /// <summary>
        /// Nullable so an item can leave it out. BarcodesIsValid rejects Barcode items where it is
        /// missing or set to the default value.
        /// </summary>
        [JsonProperty(PropertyName = "barcodeType")]
        public eBarcodeType? BarcodeType { get; set; }

        [JsonProperty(PropertyName = "cut")]
        public bool Cut { get; set; }
    }
}
