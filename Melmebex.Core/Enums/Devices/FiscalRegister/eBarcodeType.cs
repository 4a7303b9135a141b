namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Тип штрихкода
    /// </summary>
    public enum eBarcodeType
    {
        None,
        EAN13,
        EAN8,
        CODE39,
        ITF,
        CODE128,
        QR,
        PDF417,
        UPCA,
        Graph,
        DataMatrix,
        // АТОЛ
        Ean8 = EAN8,
        Ean13 = EAN13,
        QrCode = QR,
        Code128 = CODE128,
        // VikiPrint
        Codabar = DataMatrix + 1,
        FitInShort = DataMatrix + 2,
        Planet = DataMatrix + 3,
        PostNet = DataMatrix + 4
    }
}
