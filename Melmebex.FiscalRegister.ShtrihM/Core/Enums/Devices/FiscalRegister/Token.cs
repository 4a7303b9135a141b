namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Символика штрихкода для печати принтером ККТ
    /// </summary>
    public enum Token
    {
        Unsupported = 0,
        Ean13 = 2,
        Ean8 = 4,
        Code39 = 8,
        Itf = 128,
        Code128 = 256
    }
}
