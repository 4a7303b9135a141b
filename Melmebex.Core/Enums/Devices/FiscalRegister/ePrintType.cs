namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Тип элемента печати
    /// </summary>
    public enum ePrintType
    {
        SimpleText,
        Barcode
    }
}
