namespace Melmebex.Core.Enums.Devices.BankProcessing
{
    /// <summary>
    /// Тип отчёта эквайринга
    /// </summary>
    public enum eAcquiringReportType
    {
        Short,
        Detail,
        Full
    }
}
