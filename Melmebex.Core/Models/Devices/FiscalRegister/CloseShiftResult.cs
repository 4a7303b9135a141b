namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Результат закрытия смены
    /// </summary>
    public class CloseShiftResult : FiscalRegisterDocumentResult
    {
        public CloseShiftResult()
        {
        }

        /// <summary>
        /// Результат закрытия смены по данным документа закрытия
        /// </summary>
        public CloseShiftResult(FiscalRegisterDocumentResult document)
        {
            if (document == null)
                return;
            foreach (var property in typeof(FiscalRegisterDocumentResult).GetProperties())
                if (property.CanWrite)
                    property.SetValue(this, property.GetValue(document));
        }

        public ShiftOperations ShiftOperations { get; set; }
    }
}
