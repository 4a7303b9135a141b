namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Мера количества предмета расчёта (тег 2108)
    /// </summary>
    public enum eMeasureType
    {
        Piece = 0,
        Gram = 10,
        Kilogram = 11,
        Meter = 22,
        Liter = 41,
        Other = 255
    }
}
