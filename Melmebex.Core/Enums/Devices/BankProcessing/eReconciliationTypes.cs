namespace Melmebex.Core.Enums.Devices.BankProcessing
{
    /// <summary>
    /// Платёжная система, по которой выполняется сверка итогов
    /// </summary>
    public enum eReconciliationTypes
    {
        VISA,
        MCARD,
        MIR
    }
}
