using System;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Core.Models.Devices;

internal class BankResponseData
{
    #region fields
    public string TerminalNo;
    public string ReferenceNo;
    public long ReceiptNumber;
    public string AuthCode;
    public string Signature;
    public string CardNo;
    public string Cardholder;
    public DateTime? TransactionDate;
    public string MerchantCode;
    public DeviceKind Device;
    public BankKind Bank;
    public string Rrn;
    public string ResponseCode;
    public char TransactionType;
    public decimal Amount;
    public string ResponseText;
    #endregion

    /// <summary>
    /// Maps known device codes to negative codes; every other value, including zero, yields -1.
    /// </summary>
    internal static int NormalizeCode(int ReceivedCode)
    {
        switch (ReceivedCode)
        {
            case 112: return -19;
            case 113: return -29;
            case 115: return -30;
            case 116: return -20;
            case 118: return -249;
            case 122: return -28;
            case 127: return -248;
            default: return -1;
        }
    }
}

internal static class BankTransactionMapper
{
    internal static BankTransactionInfo ToTransactionInfo(this BankResponseData t, string Slip = null, DeviceError e = null)
    {
        // Without response data the result carries only the error message, or null when no error
        // was passed.
        if (t == null)
            return new BankTransactionInfo { Error = (e != null) ? e.Message : null };

        // Error stays null without an error object and is empty when its code is zero; a missing
        // slip becomes empty and a missing date falls back to local now.
        return new BankTransactionInfo
            {
                Slip = (Slip != null) ? Slip : string.Empty,
                RRN = t.Rrn,
                ResponseText = t.ResponseText,
                TerminalNo = t.TerminalNo,
                Amount = t.Amount,
                CardValidThru = string.Empty,
                MerchantCode = t.MerchantCode,
                AuthCode = t.AuthCode,
                ResponseCode = t.ResponseCode,
                CardNo = t.CardNo,
                Cardholder = t.Cardholder,
              DateTime = t.TransactionDate ?? DateTime.Now,
                ReceiptNumber = t.ReceiptNumber,
                Error = e != null ? (e.Code != 0 ? e.Message : string.Empty) : null
            };
    }
}
