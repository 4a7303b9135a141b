namespace Melmebex.Core.Models.Devices.BankProcessing
{
    /// <summary>
    /// Параметры отмены или возврата оплаты картой
    /// </summary>
    public class CancelCardPayInfo : CardPayInfo
    {
        public string RRN { get; set; }
        public string AuthorizationCode { get; set; }
        public int ReceiptNumber { get; set; }

        /// <summary>
        /// Сумма исходной операции, коп.
        /// </summary>
        public int InitialAmount { get; set; }

        public override string ToString()
        {
            return base.ToString() + $", RRN: {RRN}, код авторизации: {AuthorizationCode}, чек: {ReceiptNumber}, исходная сумма: {InitialAmount} коп.";
        }
    }
}
