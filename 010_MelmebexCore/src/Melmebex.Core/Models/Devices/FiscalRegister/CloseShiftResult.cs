namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Результат закрытия смены
    /// </summary>
    public class CloseShiftResult : FiscalRegisterDocumentResult
    {
        public ShiftOperations ShiftOperations { get; set; }
    }
}
