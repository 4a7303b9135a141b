/*
 * Reports a finished fiscal document. Alongside what the base constructor takes, it copies the
 * shift number, document number, fiscal sign and document date from a
 * FiscalRegisterDocumentResult. ToString gives JSON with null values left out.
 */
using System;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Newtonsoft.Json;

namespace Melmebex.Core.Models.RemoteCommands.Requests
{
	public class BaseFiscalOperationRequest : FiscalRegisterRequest
	{
		public BaseFiscalOperationRequest()
		{

		}
		
		public BaseFiscalOperationRequest(FiscalRegisterDocumentResult result, Guid? commandId) : base(result, commandId)
		{
			ShiftNumber = result.ShiftNumber;
			FdNumber = result.FdNumber;
			FiscalSign = result.FiscalSign;
			FdDate = result.FdDate;
		}

		[JsonProperty("shiftNumber")]
		public uint ShiftNumber { get; set; }

		[JsonProperty("fdNumber")]
		public uint? FdNumber { get; set; }

		[JsonProperty("fdSign")]
		public string FiscalSign { get; set; }

		[JsonProperty("fdCreatedAt")]
		public DateTime FdDate { get; set; }

		public override string ToString()
		{
			// A null FdNumber or FiscalSign is dropped from the output. ShiftNumber and FdDate are
			// not nullable, so they always appear.
			return this.ToJson(ignoreNullValues: true);
		}
	}
}
