namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    /// <summary>
    /// Тип удалённой команды. Сервер, обработчик команд и служба драйвера
    /// называют одну и ту же команду по-разному: такие имена - синонимы одного значения.
    /// </summary>
    public enum eCommandType
    {
        Unknown = 0,
        KKMPoll,
        LogOut,
        UpdateTerminal,
        PrintDocumentsForPeriod,
        SetDateTime,
        OpenShift,
        CloseShift,
        RegisterSale,
        RegisterCheck = RegisterSale,
        CashIn,
        CashIncome = CashIn,
        CashOut,
        CashOutcome = CashOut,
        XReport,
        PrintCheck,
        PrintDuplicateCheck = PrintCheck,
        PrintDocumentByNumber = PrintCheck,
        PrintNonFiscal,
        PrintNonFiscalCheck = PrintNonFiscal,
        PrintSlip,
        PrintNonFiscalSlip = PrintSlip,
        OpenCashDrawer,
        AcquiringReportState,
        CurrentStateReport = AcquiringReportState,
        CardPay,
        CancelCardPay,
        Cancel = CancelCardPay,
        RefundCardPay,
        Refund = RefundCardPay,
        ZReport,
        AcquiringReport = ZReport,
        SetFiscalRegisterSettings,
        IsDeviceAvaliable,
        GetFullStatusInformation,
        Registration,
        GetFnState,
        ReportOfdExchangeStatus,
        ResetSettings,
        Disconnect
    }
}
