// Stand-in for the SA packet of the InPas COM library DualConnector, which cannot be had here:
// only the fields the InPas driver of Melmebex sets and reads. Sums are kopecks in strings.
namespace DualConnector
{
    public interface ISAPacket
    {
        int OperationCode { get; set; }
        int ProcessingFlag { get; set; }
        int CommandMode2 { get; set; }
        int Status { get; set; }
        string Amount { get; set; }
        string AdditionalAmount { get; set; }
        string CurrencyCode { get; set; }
        string TerminalID { get; set; }
        string MerchantID { get; set; }
        string ReferenceNumber { get; set; }
        string AuthorizationCode { get; set; }
        string AdditionalData { get; set; }
        string ReceiptData { get; set; }
        string PAN { get; set; }
        string CardExpiryDate { get; set; }
        string TerminalDateTime { get; set; }
        string DateTimeHost { get; set; }
        string ResponseCodeHost { get; set; }
        string TextResponse { get; set; }
        string VoidCreditCount { get; set; }
    }

    public class SAPacket : ISAPacket
    {
        public int OperationCode { get; set; }
        public int ProcessingFlag { get; set; }
        public int CommandMode2 { get; set; }
        public int Status { get; set; }
        public string Amount { get; set; }
        public string AdditionalAmount { get; set; }
        public string CurrencyCode { get; set; }
        public string TerminalID { get; set; }
        public string MerchantID { get; set; }
        public string ReferenceNumber { get; set; }
        public string AuthorizationCode { get; set; }
        public string AdditionalData { get; set; }
        public string ReceiptData { get; set; }
        public string PAN { get; set; }
        public string CardExpiryDate { get; set; }
        public string TerminalDateTime { get; set; }
        public string DateTimeHost { get; set; }
        public string ResponseCodeHost { get; set; }
        public string TextResponse { get; set; }
        public string VoidCreditCount { get; set; }
    }
}
