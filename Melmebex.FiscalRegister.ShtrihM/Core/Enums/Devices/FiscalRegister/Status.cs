namespace Melmebex.Core.Enums.Devices.FiscalRegister
{
    /// <summary>
    /// Тип штрихкода для печати линией
    /// </summary>
    public enum Status
    {
        UpcA = 0,
        UpcE = 1,
        Ean8 = 3
    }
}
