/*
 * Extends the fiscal operation request with the payment breakdown from a SaleResult. It carries
 * cash, cashless, prepaid, credit and counteroffer amounts, plus a creation date.
 */
using System;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
	public class RegisterReceiptRequest : BaseFiscalOperationRequest
	{
		public RegisterReceiptRequest()
		{

		}

		public RegisterReceiptRequest(SaleResult result, Guid commandId) : base(result, commandId)
		{
			// Copies the same result.FdDate that the base constructor has already stored in
			// FdDate.
			FdCreatedAt = result.FdDate;
			CashAmount = result.CashAmount;
			CardAmount = result.CardAmount;
			PrepaidAmount = result.PrepaidAmount;
			CreditAmount = result.CreditAmount;
			// The counteroffer amount comes from the result's OtherAmount.
			CounterofferAmount = result.OtherAmount;
		}

		[JsonProperty("fdCreatedAt")]
		public DateTime FdCreatedAt { get; set; }

		[JsonProperty("cashAmount")]
		public decimal CashAmount { get; set; }

		/// <summary>
		/// Card payments are sent under the JSON name "cashlessAmount".
		/// </summary>
		[JsonProperty("cashlessAmount")]
		public decimal CardAmount { get; set; }

		[JsonProperty("prepaidAmount")]
		public decimal PrepaidAmount { get; set; }

		[JsonProperty("creditAmount")]
		public decimal CreditAmount { get; set; }

		[JsonProperty("counterofferAmount")]
		public decimal CounterofferAmount { get; set; }
	}
}
