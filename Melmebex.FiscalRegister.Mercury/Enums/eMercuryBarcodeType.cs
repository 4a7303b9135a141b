/*
 * Barcode type numbers 1 to 4; NotSupported is 100.
 */
namespace Melmebex.FiscalRegister.Mercury.Enums
{
    internal enum eMercuryBarcodeType
    {
        EAN_8 = 1,
        EAN_13 = 2,
        Code_39 = 3,
        QR = 4,
        NotSupported = 100
    }
}
