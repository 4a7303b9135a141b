/*
 * Copies an SAPacket into a plain object with settable properties so it can be serialized to JSON
 * for the debug log in PBF_BankProcessing.Exchange. The constructor copies the packet field by
 * field. JsonIgnore attributes keep track data, PIN blocks and keys out of the serialized text.
 * ToString returns a JSON form built with different flags from the log calls.
 */
using Newtonsoft.Json;
using POSConnectorLib;
using Melmebex.Core.Helpers;

namespace Melmebex.BankProcessing.PBFUtility
{
    internal class SAPacketInternal
    {
        /// <summary>
        /// A null packet leaves every property at its default (0 or null) instead of throwing, so
        /// Exchange can wrap a null reply.
        /// </summary>
        public SAPacketInternal(SAPacket packet)
        {
            if (packet == null)
            {
                return;
            }
            CardEntryMode = packet.CardEntryMode;
            TrxID = packet.TrxID;
            TerminalTrxID = packet.TerminalTrxID;
            OperationCode = packet.OperationCode;
            Status = packet.Status;
            HostTrxID = packet.HostTrxID;
            CommandMode = packet.CommandMode;
            CommandMode2 = packet.CommandMode2;
            CommandResult = packet.CommandResult;
            OrigOperation = packet.OrigOperation;
            ProcessingFlag = packet.ProcessingFlag;
            AdminCardEntryMode = packet.AdminCardEntryMode;
            PINCodingMode = packet.PINCodingMode;
            CardWaitTimeout = packet.CardWaitTimeout;
            RecipientAddress = packet.RecipientAddress;

            // String fields are copied as they stand, so amounts and dates keep the text form the
            // connector uses.
            Amount = packet.Amount;
            AdditionalAmount = packet.AdditionalAmount;
            CurrencyCode = packet.CurrencyCode;
            DateTimeHost = packet.DateTimeHost;
            PAN = packet.PAN;
            CardExpiryDate = packet.CardExpiryDate;
            TRACK2 = packet.TRACK2;
            AuthorizationCode = packet.AuthorizationCode;
            ReferenceNumber = packet.ReferenceNumber;
            ResponseCodeHost = packet.ResponseCodeHost;
            PinBlock = packet.PinBlock;
            PinKey = packet.PinKey;
            WorkKey = packet.WorkKey;
            TextResponse = packet.TextResponse;
            TerminalDateTime = packet.TerminalDateTime;
            TerminalID = packet.TerminalID;
            MerchantID = packet.MerchantID;
            MAC = packet.MAC;
            CashierRequest = packet.CashierRequest;
            CashierResponse = packet.CashierResponse;
            CommodityCode = packet.CommodityCode;
            PaymentDetails = packet.PaymentDetails;
            ProviderCode = packet.ProviderCode;
            Acquirer = packet.Acquirer;
            DebitAmount = packet.DebitAmount;
            DebitCount = packet.DebitCount;
            CreditAmount = packet.CreditAmount;
            CreditCount = packet.CreditCount;
            VoidDebitAmount = packet.VoidDebitAmount;
            VoidCreditCount = packet.VoidCreditCount;
            VoidCreditAmount = packet.VoidCreditAmount;
            VoidDebitCount = packet.VoidDebitCount;
            AdminTrack2 = packet.AdminTrack2;
            AdminPinBlock = packet.AdminPinBlock;
            AdminCardEntryMode = packet.AdminCardEntryMode;
            AdminCardExpiryDate = packet.AdminCardExpiryDate;
            AdminPAN = packet.AdminPAN;
            FileData = packet.FileData;
            AccountType = packet.AccountType;
            AdditionalData = packet.AdditionalData;
            ReceiptData = packet.ReceiptData;
            DeviceSerNumber = packet.DeviceSerNumber;
        }

        public int CardEntryMode { get; set; }
        public int TrxID { get; set; }
        public int TerminalTrxID { get; set; }
        public int OperationCode { get; set; }
        public int Status { get; set; }
        public int HostTrxID { get; set; }
        public int CommandMode { get; set; }
        public int CommandMode2 { get; set; }
        public int CommandResult { get; set; }
        public int OrigOperation { get; set; }
        public int ProcessingFlag { get; set; }
        public int AdminCardEntryMode { get; set; }
        public int PINCodingMode { get; set; }
        public int CardWaitTimeout { get; set; }
        public int RecipientAddress { get; set; }

        public string Amount { get; set; }
        public string AdditionalAmount { get; set; }
        public string CurrencyCode { get; set; }
        public string DateTimeHost { get; set; }
        public string PAN { get; set; }
        public string CardExpiryDate { get; set; }
        /// <summary>
        /// Track 2 data is excluded from JSON, as are the PIN block, PIN key, work key, and the
        /// admin track and PIN block further down.
        /// </summary>
        [JsonIgnore]
        public string TRACK2 { get; set; }
        public string AuthorizationCode { get; set; }
        public string ReferenceNumber { get; set; }
        public string ResponseCodeHost { get; set; }
        [JsonIgnore]
        public string PinBlock { get; set; }
        [JsonIgnore]
        public string PinKey { get; set; }
        [JsonIgnore]
        public string WorkKey { get; set; }
        public string TextResponse { get; set; }
        public string TerminalDateTime { get; set; }
        public string TerminalID { get; set; }
        public string MerchantID { get; set; }
        public string MAC { get; set; }
        public string CashierRequest { get; set; }
        public string CashierResponse { get; set; }
        public string CommodityCode { get; set; }
        public string PaymentDetails { get; set; }
        public string ProviderCode { get; set; }
        public string Acquirer { get; set; }
        public string DebitAmount { get; set; }
        public string DebitCount { get; set; }
        public string CreditAmount { get; set; }
        public string CreditCount { get; set; }
        public string VoidDebitAmount { get; set; }
        public string VoidDebitCount { get; set; }
        public string VoidCreditAmount { get; set; }
        public string VoidCreditCount { get; set; }
        [JsonIgnore]
        public string AdminTrack2 { get; set; }
        [JsonIgnore]
        public string AdminPinBlock { get; set; }
        public string AdminPAN { get; set; }
        public string AdminCardExpiryDate { get; set; }
        public string FileData { get; set; }
        public string AccountType { get; set; }
        public string AdditionalData { get; set; }
        public string ReceiptData { get; set; }
        public string DeviceSerNumber { get; set; }
        /// <summary>
        /// MessageED and ModelNo are not set by the constructor, so they always serialize as null.
        /// </summary>
        public string MessageED { get; set; }
        public string ModelNo { get; set; }

        /// <summary>
        /// Uses different ToJson flags from the calls that log packets in Exchange.
        /// </summary>
        public override string ToString()
        {
            return this.ToJson(true, true, false, true);
        }
    }
}
