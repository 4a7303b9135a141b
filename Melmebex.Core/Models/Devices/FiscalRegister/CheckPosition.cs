using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    /// <summary>
    /// Позиция чека
    /// </summary>
    public class CheckPosition
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("measureType")]
        public eMeasureType MeasureType { get; set; }

        [JsonProperty("paymentMethod")]
        public ePaymentMethodType PaymentMethod { get; set; }

        [JsonProperty("paymentObject")]
        public ePaymentObject PaymentObject { get; set; }

        [JsonProperty("tax")]
        public eTaxType Tax { get; set; }

        [JsonProperty("taxSum")]
        public decimal TaxSum { get; set; }

        [JsonProperty("nomenclature")]
        public Nomenclature Nomenclature { get; set; }

        [JsonProperty("agentPositionSign")]
        public eAgentTaskSign AgentPositionSign { get; set; }

        [JsonProperty("supplierName")]
        public string SupplierName { get; set; }

        [JsonProperty("supplierInn")]
        public string SupplierInn { get; set; }

        [JsonProperty("supplierPhone")]
        public string SupplierPhone { get; set; }

        [JsonProperty("paymentAgentPhone")]
        public string PaymentAgentPhone { get; set; }

        [JsonProperty("paymentAgentOperation")]
        public string PaymentAgentOperation { get; set; }

        [JsonProperty("receivePaymentsOperatorPhone")]
        public string ReceivePaymentsOperatorPhone { get; set; }

        [JsonProperty("transferOperatorPhone")]
        public string TransferOperatorPhone { get; set; }

        [JsonProperty("transferOperatorName")]
        public string TransferOperatorName { get; set; }

        [JsonProperty("transferOperatorAddress")]
        public string TransferOperatorAddress { get; set; }

        [JsonProperty("transferOperatorInn")]
        public string TransferOperatorInn { get; set; }
    }
}
