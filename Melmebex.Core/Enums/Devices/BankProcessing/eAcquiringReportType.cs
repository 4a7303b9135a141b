namespace Melmebex.Core.Enums.Devices.BankProcessing
{
    /// <summary>
    /// Тип отчёта эквайринга
    /// </summary>
    public enum eAcquiringReportType
    {
        Short,
        Detail,
        Full,

        // Написания других драйверов
        ShortReport = Short,
        CurrentReport = Short,
        ltX = Short,
        Cash = Short,
        Detailed = Detail,
        FullReport = Detail,
        ClosedShiftReport = Detail,
        CashAndCards = Detail,
        Reconciliation = Full,
        Total = Full,
        TotalForTheDay = Full,
        ltZ = Full,
        None = Full
    }
}
