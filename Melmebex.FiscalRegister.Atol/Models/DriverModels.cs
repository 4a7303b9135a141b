/*
 * Plain classes that Newtonsoft.Json fills from JSON objects holding shift and receipt totals,
 * with each JSON key named in a JsonProperty attribute. XReport holds the shift totals object.
 * ReportTotals splits totals into four operation kinds, each a ReportTotal that carries a count, a
 * sum and a DriverPayments breakdown by payment type.
 */
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Atol.Models
{
    class XReport
    {
        /// <summary>
        /// The property named ShiftInfo has type ShiftInfoStatusResult, not the ShiftInfo class
        /// declared below.
        /// </summary>
        [JsonProperty("shiftTotals")]
        public ShiftInfoStatusResult ShiftInfo { get; set; }
    }

    class SumTotal
    {
        /// <summary>
        /// Сумма
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }

    class ShiftInfo
    {
        /// <summary>
        /// Количество
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }
        /// <summary>
        /// Сумма
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }

    class ReportTotals
    {
        /// <summary>
        /// Each operation kind reads its own JSON key, and a key absent from the JSON leaves its
        /// property null.
        /// </summary>
        [JsonProperty("buy")]
        public ReportTotal Buy { get; set; }

        [JsonProperty("buyReturn")]
        public ReportTotal BuyReturn { get; set; }

        [JsonProperty("sell")]
        public ReportTotal Sell { get; set; }

        [JsonProperty("sellReturn")]
        public ReportTotal SellReturn { get; set; }
    }

    class ReportTotal
    {
        /// <summary>
        /// Количество
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }
        /// <summary>
        /// Тип оплаты
        /// </summary>
        [JsonProperty("payments")]
        public DriverPayments Payments { get; set; }
        /// <summary>
        /// Сумма
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }

    /// <summary>
    /// Amounts are decimal, so a payment type missing from the JSON reads as 0 rather than null.
    /// </summary>
    class DriverPayments
    {
        /// <summary>
        /// Сумма наличными
        /// </summary>
        [JsonProperty("cash")]
        public decimal Cash { get; set; }

        [JsonProperty("credit")]
        public decimal Credit { get; set; }

        [JsonProperty("electronically")]
        public decimal Electronically { get; set; }

        [JsonProperty("other")]
        public decimal Other { get; set; }

        [JsonProperty("prepaid")]
        public decimal Prepaid { get; set; }

        /// <summary>
        /// These JSON keys contain hyphens and cannot be C# names, so the attributes map
        /// userPaymentType-5 through userPaymentType-9 onto Payment5 through Payment9.
        /// </summary>
        [JsonProperty("userPaymentType-5")]
        public decimal Payment5 { get; set; }

        [JsonProperty("userPaymentType-6")]
        public decimal Payment6 { get; set; }

        [JsonProperty("userPaymentType-7")]
        public decimal Payment7 { get; set; }

        [JsonProperty("userPaymentType-8")]
        public decimal Payment8 { get; set; }

        [JsonProperty("userPaymentType-9")]
        public decimal Payment9 { get; set; }
    }
}
