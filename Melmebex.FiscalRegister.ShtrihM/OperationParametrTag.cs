namespace Melmebex.FiscalRegister.ShtrihM
{
    /// <summary>
    /// Теги данных агента в предмете расчёта
    /// </summary>
    internal enum OperationParametrTag
    {
        TransferOperatorAddress = 1005,
        TransferOperatorInn = 1016,
        TransferOperatorName = 1026,
        PaymentAgentOperation = 1044,
        PaymentAgentPhone = 1073,
        ReceivePaymentsOperatorPhone = 1074,
        TransferOperatorPhone = 1075
    }
}
