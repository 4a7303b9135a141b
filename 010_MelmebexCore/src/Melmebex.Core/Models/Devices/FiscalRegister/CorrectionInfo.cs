namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Основание для чека коррекции
    /// </summary>
    public class CorrectionInfo
    {
    }
}
