/*
 * Maps the shared barcode type enum onto the integer barcode constants of the Libfptr10 driver, so
 * callers can pass driver calls a value the driver defines.
 */
using Atol.Drivers10.Fptr;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.FiscalRegister.Atol.Models.Help
{
    static class HelperExtensions
    {
        public static int ToDriverValue(this eBarcodeType barcodeType)
        {
            switch (barcodeType)
            {
                case eBarcodeType.Ean8:
                    return Libfptr10.LIBFPTR_BT_EAN8;
                case eBarcodeType.Ean13:
                    return Libfptr10.LIBFPTR_BT_EAN13;
                case eBarcodeType.QrCode:
                    return Libfptr10.LIBFPTR_BT_QR;
                case eBarcodeType.Code128:
                    return Libfptr10.LIBFPTR_BT_CODE128;
                case eBarcodeType.DataMatrix:
                    return Libfptr10.LIBFPTR_BT_DATAMATRIX;
                default:
                    // Any enum value without its own case yields the EAN-8 constant instead of
                    // throwing, so an unsupported type silently becomes EAN-8.
                    return Libfptr10.LIBFPTR_BT_EAN8;
            }
        }
    }
}
