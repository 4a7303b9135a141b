namespace Melmebex.Core.Enums.Devices.BankProcessing
{
    /// <summary>
    /// События операций банковского терминала.
    /// Все события неудачи имеют значение 0 (default): по нему результат команды считается ошибкой
    /// </summary>
    public enum eBankProcessingOperationEvents
    {
        #region Неудача

        Error = 0,
        OperationError = Error,
        SaleFail = Error,
        Timeout = Error,
        TransactionFail = Error,
        AcquiringResultFailed = Error,
        aBeOperationFailed = Error,
        aBeOperationCancelled = Error,
        aBePaymentDeclined = Error,

        #endregion

        #region Успех и промежуточные события

        Success,
        SaleOK,
        ReconciliationOK,
        ReconciliationSuccess,
        TransactionSuccess,
        FullOperationFinished,
        Confirmation,
        AcquiringResultSuccess,
        AcquiringResultOk,
        aBeOperationDone,
        aBePaymentDone,
        LogMessage,
        NextReceiptOperation,
        CloseReportOperation,
        ReconciliationOperation,
        SaleOperation,
        SaleOperationCp,
        RefundOperation,
        CheckOperation,
        MerchantInfo,
        MerchantInfoCp,
        AcquiringReport,
        ExtendedAcquiringReport,
        FmbtReport,
        BankPing,
        aBeCardInserted,
        aBeCardRemoved,
        aBePinRequested,
        aBePinEntered,
        aBeDisplayLinesAdded,
        aBeDisplayLinesRemoved,
        aBeDisplayClean

        #endregion
    }
}
