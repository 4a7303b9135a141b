/*
 * Card payment cancellation: it extends a card payment with the RRN, receipt number, initial
 * amount and authorization code.
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.BankProcessing;

namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    public class CancelCardPayCommand : CardPayCommand
    {
        [JsonProperty("rrn")]
        public string RRN { get; set; }
        [JsonProperty("receiptNumber")]
        public int ReceiptNumber { get; set; }
        /// <summary>
        /// Kept apart from the inherited Amount, so one payload can carry both the original sum and
        /// the sum to cancel.
        /// </summary>
        [JsonProperty("initialAmount")]
        public decimal InitialAmount { get; set; }
        [JsonProperty("authorizationCode")]
        public string AuthorizationCode { get; set; }
    }
}
