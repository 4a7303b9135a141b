/*
 * Holds the fields of one bank card operation as plain settable properties and renders the
 * populated ones as multi-line text. The helper in the same namespace reads these properties to
 * build the core transaction model, so this class does no validation or conversion of its own.
 */
using System;
using System.Text;

namespace Melmebex.BankProcessing.Selnevel.Communication
{
    internal class BankTransaction
    {
        public string Terminal { get; set; }
        public string InvoiceNumber { get; set; }
        public long ReceiptNumber { get; set; }
        public string AuthCode { get; set; }
        public string CardNumber { get; set; }
        public string NameOnCard { get; set; }
        /// <summary>
        /// Nullable so a missing operation time can be told apart; the converter puts the local
        /// current time in its place when it is null.
        /// </summary>
        public DateTime? OperationTime { get; set; }
        public string Merchant { get; set; }
        public string ReferenceNumber { get; set; }
        public string ResponseCode { get; set; }
        public Decimal Amount { get; set; }
        public string Message { get; set; }
        public string Receipt { get; set; }

        /// <summary>
        /// Writes one "Name: value" line for each populated field in a fixed order, skipping null
        /// or empty strings; Merchant is never written.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            if (!string.IsNullOrEmpty(Terminal))
            {
                result.AppendLine("Terminal: " + Terminal);
            }
            if (!string.IsNullOrEmpty(ResponseCode))
            {
                result.AppendLine("ResponseCode: " + ResponseCode);
            }
            // Zero counts as absent here, so a receipt number of 0 produces no line.
            if (ReceiptNumber > 0)
            {
                result.AppendLine(string.Format("ReceiptNumber: {0}", ReceiptNumber));
            }
            if (!string.IsNullOrEmpty(AuthCode))
            {
                result.AppendLine("AuthCode: " + AuthCode);
            }
            if (!string.IsNullOrEmpty(ReferenceNumber))
            {
                result.AppendLine("ReferenceNumber: " + ReferenceNumber);
            }
            if (!string.IsNullOrEmpty(InvoiceNumber))
            {
                result.AppendLine("InvoiceNumber: " + InvoiceNumber);
            }
            if (!string.IsNullOrEmpty(CardNumber))
            {
                result.AppendLine("CardNumber: " + CardNumber);
            }
            if(!string.IsNullOrEmpty(NameOnCard))
            {
                result.AppendLine("NameOnCard: " + NameOnCard);
            }
            if (OperationTime != null)
            {
                result.AppendLine(string.Format("OperationTime: {0}", OperationTime));
            }
            // Unlike ReceiptNumber, zero passes this test: an amount of 0 still prints "Amount:
            // 0", and only a negative amount is left out.
            if (Amount >= 0)
            {
                result.AppendLine(string.Format("Amount: {0}", Amount));
            }
            if (!string.IsNullOrEmpty(Message))
            {
                result.AppendLine("Message: " + Message);
            }
            if(!string.IsNullOrEmpty(Receipt))
            {
                result.AppendLine("Receipt: " + Receipt);
            }
            return result.ToString();
        }
    }
}
