/*
 * Barcode type numbers for the 119F model; NotSupported is 100.
 */
namespace Melmebex.FiscalRegister.Mercury.Enums
{
    internal enum eMercury119FBarcodeType
    {
        EAN_8 = 8,
        EAN_13 = 13,
        CODE_128 = 128,
        QR = 1,
        NotSupported = 100,
    }
}
