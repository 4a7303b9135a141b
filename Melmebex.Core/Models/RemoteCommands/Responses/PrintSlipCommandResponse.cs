/*
 * Holds a remote print command as a list of slip items and checks its barcode items.
 * BarcodesIsValid looks only at items of type Barcode and tests each one against the rules for its
 * barcode type. It stops at the first failure and reports the message through a
 * BaseFiscalRegisterResult. It returns true when there is nothing to check.
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices.FiscalRegister;
using System.Collections.Generic;
using System.Linq;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class PrintSlipCommandResponse : RemoteCommand
    {
        [JsonProperty(PropertyName = "items")]
        public List<PrintSlipItem> Items { get; set; }

        /// <summary>
        /// The out result is always a new object, and its Error is set only when false is returned,
        /// so callers can pass it on as the failure reason.
        /// </summary>
        public bool BarcodesIsValid(out BaseFiscalRegisterResult result)
        {
            result = new BaseFiscalRegisterResult();

            // A null or empty list, or one with no barcode items, needs no checking and passes.
            if (Items?.Any() != true || Items.Count(e => e.Type == ePrintType.Barcode) == 0)
                return true;

            // A barcode item whose type is given but equals the enum's default value is rejected
            // before any per-item check. A missing type is reported later, per item.
            if (Items.Any(e => e.Type == ePrintType.Barcode && e.BarcodeType.HasValue && e.BarcodeType.Value == default(eBarcodeType)))
            {
                result.Error = "Error invalid barcode";
                return false;
            }

            var barcodesItems = Items.Where(e => e.Type == ePrintType.Barcode).ToList();
            foreach (var barcode in barcodesItems)
            {
                eBarcodeType? type = barcode.BarcodeType;

                // A barcode item with no type fails, and its content is named in the message.
                if (type == null)
                {
                    result.Error = $"Error barcode: {barcode.Content} type is not setup!";
                    return false;
                }

                type = barcode.BarcodeType;
                switch (type.Value)
                {
                    // EAN13 needs exactly 13 characters, all digits, and a passing
                    // Helpers.IsValidEan13 check. The length and digit tests come first, so the
                    // helper only ever sees 13-digit strings.
                    case eBarcodeType.EAN13:
                        if (barcode.Content.Length != 13)
                        {
                            result.Error = $"Error barcode {barcode.BarcodeType.Value} - invalid size: {barcode.Content} must be {13}!";
                            return false;
                        }
                        if (barcode.Content.Any(e => !char.IsDigit(e)))
                        {
                            result.Error = $"Error barcode {barcode.BarcodeType.Value} - invalid value: {barcode.Content} must be only digit!";
                            return false;
                        }
                        if (!Helpers.Helpers.IsValidEan13(barcode.Content))
                        {
                            result.Error = $"Error barcode {barcode.BarcodeType.Value} - is not valid ean!";
                            return false;
                        }
                        break;

                    // EAN8 has only a length limit here, up to 13 characters, with no digit test.
                    case eBarcodeType.EAN8:
                        if (barcode.Content.Length > 13)
                        {
                            result.Error = $"Error barcode {barcode.BarcodeType.Value} - invalid length: {barcode.Content} must be maxLength 13!";
                            return false;
                        }
                        break;

                    case eBarcodeType.CODE39:
                        if (barcode.Content.Length > 13)
                        {
                            result.Error = $"Error barcode {barcode.BarcodeType.Value} - invalid length: {barcode.Content} must be maxLength 13!";
                            return false;
                        }
                        // Each character must be in the listed set of digits, capital letters and
                        // -. $/+%. Lowercase fails, so "abc" is rejected while "ABC-1" passes.
                        if (barcode.Content.Any(e => !"0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%".Contains(e)))
                        {
                            result.Error = $"Error barcode {barcode.BarcodeType.Value} - invalid value: {barcode.Content} must be (CODE39) ASCII[0.. 127]!";
                            return false;
                        }
                        break;

                    case eBarcodeType.ITF:
                        if (barcode.Content.Length > 13)
                        {
                            result.Error = $"Error barcode {barcode.BarcodeType.Value} - invalid length: {barcode.Content} must be maxLength 13!";
                            return false;
                        }
                        // Any character with a code above 128 fails. For example "é" (233) fails,
                        // while plain letters and digits pass.
                        if (barcode.Content.Any(e => e > 128))
                        {
                            result.Error = $"Error barcode {barcode.BarcodeType.Value} - invalid value: {barcode.Content} must be (CODE39) ASCII[0.. 127]!";
                            return false;
                        }
                        break;

                    // Other barcode types get no content checks and pass.
                    default:
                        break;
                }
            }

            // Reached only when every barcode item passed its checks.
            return true;
        }
    }
}
