/*
 * Holds one payment's method and amount; Json.NET reads and writes them under the keys "method"
 * and "amount".
 */
using Newtonsoft.Json;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
	public class Payment
	{
		/// <summary>
		/// Left unassigned, this holds the ePaymentType value numbered 0.
		/// </summary>
		private ePaymentType _method;
		[JsonProperty("method")]
		public ePaymentType Method
		{
			get
			{
				return _method;
			}
			set
			{
				_method = value;
			}
		}

		/// <summary>
		/// A new Payment has an amount of 0 until one is set.
		/// </summary>
		private decimal _amount = 0;
		[JsonProperty("amount")]
		public decimal Amount
		{
			get
			{
				return _amount;
			}
			set
			{
				_amount = value;
			}
		}
	}
}
