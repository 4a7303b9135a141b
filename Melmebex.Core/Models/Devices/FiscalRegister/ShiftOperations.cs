/*
 * Defines the JSON shape of shift operation totals. Cash income and outcome carry only a count and
 * a sum. Each receipt kind (sell, return of sell, buy, return of buy, corrections) uses SellTotal,
 * which adds amounts per payment kind. JsonProperty attributes fix the wire names.
 */
namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    using Newtonsoft.Json;

    public class ShiftOperations
    {
        [JsonProperty("cashIncome")]
        public ShiftOperationItemBase CashIncome { get; set; }

        [JsonProperty("cashOutcome")]
        public ShiftOperationItemBase CashOutcome { get; set; }

        [JsonProperty("receiptSell")]
        public SellTotal ReceiptSell { get; set; }

        [JsonProperty("receiptReturnSell")]
        public SellTotal ReceiptReturnSell { get; set; }

        [JsonProperty("receiptBuy")]
        public SellTotal ReceiptBuy { get; set; }

        [JsonProperty("receiptReturnBuy")]
        public SellTotal ReceiptReturnBuy { get; set; }

        /// <summary>
        /// This setting drops corrections from the output when they are null, and no other receipt
        /// member has it.
        /// </summary>
        [JsonProperty("receiptCorrections", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public SellTotal ReceiptCorrections { get; set; }
    }

    public class ShiftOperationItemBase
    {
        /// <summary>
        /// A null count or sum is left out of the output, so a partly filled item writes only the
        /// values that were set.
        /// </summary>
        [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
        public int? Count { get; set; }

        [JsonProperty("sum", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Sum { get; set; }
    }

    public class SellTotal : ShiftOperationItemBase
    {
        [JsonProperty("cashAmount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? CashAmount { get; set; }
        /// <summary>
        /// The JSON names differ from the property names here: CardAmount maps to cashlessAmount,
        /// and below, OtherAmount maps to counterofferAmount.
        /// </summary>
        [JsonProperty("cashlessAmount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? CardAmount { get; set; }
        [JsonProperty("prepaidAmount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? PrepaidAmount { get; set; }
        [JsonProperty("creditAmount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? CreditAmount { get; set; }
        [JsonProperty("counterofferAmount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? OtherAmount { get; set; }
    }
}
