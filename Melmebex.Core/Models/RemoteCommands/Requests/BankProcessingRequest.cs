/*
 * Carries card payment data (slip text, RRN, card number, receipt number and authorization code)
 * as JSON under the lowercase names set in the JsonProperty attributes. FillFiscalRegisterInfo
 * copies the device details from a KkmInfoRequest onto the fiscal register fields this class
 * inherits, so those details are present only if it is called before serialization.
 */
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
    public class BankProcessingRequest : FiscalRegisterRequest
    {
        public BankProcessingRequest()
            : base()
        {
        }

        [JsonProperty(PropertyName = "slip")]
        public string Slip { get; set; }

        [JsonProperty(PropertyName = "rrn")]
        public string RRN { get; set; }

        [JsonProperty(PropertyName = "cardNumber")]
        public string CardNumber { get; set; }

        [JsonProperty(PropertyName = "receiptNumber")]
        public long? ReceiptNumber { get; set; }

        [JsonProperty(PropertyName = "authorizationCode")]
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// Returns without touching any field when kkmInfo is null or has a non-empty Error, so a
        /// failed device query leaves the earlier values in place. Otherwise each value is copied
        /// unchanged, except RegNumber and OfdInn, which are trimmed and stay null when the source
        /// is null.
        /// </summary>
        public void FillFiscalRegisterInfo(KkmInfoRequest kkmInfo)
        {
            if (kkmInfo == null || !string.IsNullOrEmpty(kkmInfo.Error))
                return;

            SerialNumber = kkmInfo.SerialNumber;
            ModelName = kkmInfo.ModelName;
            Kkm = kkmInfo.Kkm;
            RegNumber = kkmInfo.RegNumber?.Trim();
            FnNumber = kkmInfo.FnNumber;
            CompanyInn = kkmInfo.CompanyInn;
            DriverVersion = kkmInfo.DriverVersion;
            OfdInn = kkmInfo.OfdInn?.Trim();
            InstallAdress = kkmInfo.InstallAdress;
            CashBalance = kkmInfo.CashBalance;
            FnEnd = kkmInfo.FnEnd;
            FirmwareVersion = kkmInfo.FirmwareVersion;
            FfdVersion = kkmInfo.FfdVersion;
            OfdName = kkmInfo.OfdName;
            LineLength = kkmInfo.LineLength;
            DateTimeKkm = kkmInfo.DateTimeKkm;
            DateTimeSystem = kkmInfo.DateTimeSystem;
        }
    }
}
