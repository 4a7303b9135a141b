using System;

namespace Melmebex.Core.Models.Devices.BankProcessing
{
    /// <summary>
    /// Результат операции банковского терминала
    /// </summary>
    public class BankTransactionInfo : BaseDeviceResult
    {
        #region Public Properties

        /// <summary>
        /// Текст слипа
        /// </summary>
        public string Slip { get; set; }
        public string RRN { get; set; }
        public string AuthCode { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }

        /// <summary>
        /// Код операции в ответе терминала
        /// </summary>
        public string OperationCode { get; set; }
        public string TerminalNo { get; set; }
        public string MerchantCode { get; set; }
        public string CardNo { get; set; }
        public string Cardholder { get; set; }
        public string CardValidThru { get; set; }

        /// <summary>
        /// Сумма, руб.
        /// </summary>
        public decimal Amount { get; set; }
        public DateTime DateTime { get; set; }
        public long ReceiptNumber { get; set; }

        #endregion Public Properties

        public override string ToString()
        {
            return $"Сумма: {Amount}, карта: {CardNo}, RRN: {RRN}, код авторизации: {AuthCode}, код ответа: {ResponseCode} {ResponseText}, " +
                   $"терминал: {TerminalNo}, чек: {ReceiptNumber}, дата: {DateTime}" + (string.IsNullOrEmpty(Error) ? string.Empty : $", ошибка: {Error}");
        }
    }
}
