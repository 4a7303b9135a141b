/*
 * Extends FiscalRegisterDocumentResult with three nullable values: FdUnsendCount,
 * FdUnsendFirstNumber and FdUnsendFirstAt.
 */
using System;
using Melmebex.Core.Helpers;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
	public class OfdExchangeStatusResult : FiscalRegisterDocumentResult
	{
		/// <summary>
		/// Each backing field starts as null, so a caller can tell a value that was never set from
		/// a real zero or date.
		/// </summary>
		private uint? _fdUnsendCount = null;
		public uint? FdUnsendCount
		{
			get
			{
				return _fdUnsendCount;
			}
			set
			{
				_fdUnsendCount = value;
			}
		}

		private uint? _fdUnsendFirstNumber = null;
		public uint? FdUnsendFirstNumber
		{
			get
			{
				return _fdUnsendFirstNumber;
			}
			set
			{
				_fdUnsendFirstNumber = value;
			}
		}

		private DateTime? _fdUnsendFirstAt = null;
		public DateTime? FdUnsendFirstAt
		{
			get
			{
				return _fdUnsendFirstAt;
			}
			set
			{
				_fdUnsendFirstAt = value;
			}
		}
	}
}
