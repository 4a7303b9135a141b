/*
 * Builds the payload bytes for a daily report command (operator, report type, password) and a
 * period report command (operator plus a start and optional end number). Each class passes its
 * command type and the output of its static builder to the PrintCommand base constructor. Integer
 * fields are converted with ByteConversionExtensions.IntToBytes, and each field except the last is
 * followed by the Constants.ach(105) byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melmebex.FiscalRegister.VikiPrint.Enums;


namespace Melmebex.FiscalRegister.VikiPrint.Commands
{
	class FormattedTextCommand : PrintCommand
	{
		public FormattedTextCommand(Int32 pOperator, String pPassword, Int32 pReportType = 0)
			: base(eCommandType.DailyReport, getByteCommandContent(pOperator, pReportType, pPassword))
		{
		}

		/// <summary>
		/// Produces operator, Constants.ach(105), report type, Constants.ach(105), password; with
		/// the defaults that is operator, the byte, IntToBytes(0), the byte, then the password
		/// bytes.
		/// </summary>
		private static Byte[] getByteCommandContent(Int32 pOperator, Int32 pReportType, String pPassword)
		{
			List<Byte> contentBytes = new List<Byte>();

			contentBytes.AddRange(ByteConversionExtensions.IntToBytes(pOperator, Constants.ach(0) != 0));
			contentBytes.Add((Byte)Constants.ach(105));

			contentBytes.AddRange(ByteConversionExtensions.IntToBytes(pReportType, Constants.ach(0) != 0));
			contentBytes.Add((Byte)Constants.ach(105));

			// The password is encoded with code page 1251 and has no trailing Constants.ach(105)
			// byte, so it ends the payload.
			contentBytes.AddRange(Encoding.GetEncoding(1251).GetBytes(pPassword));

			return contentBytes.ToArray();
		}
	}

	class NumericParamsCommand : PrintCommand
	{
		public NumericParamsCommand(Int32 pOperator, Int32 pStartNumber = 0, Int32 pEndNumber = 0)
			: base(eCommandType.PeriodReport, getByteCommandContent(pOperator, pStartNumber, pEndNumber))
		{
		}

		private static Byte[] getByteCommandContent(Int32 pOperator, Int32 pStartNumber, Int32 pEndNumber)
		{
			List<Byte> contentBytes = new List<Byte>();

			contentBytes.AddRange(ByteConversionExtensions.IntToBytes(pOperator, Constants.ach(0) != 0));
			contentBytes.Add((Byte)Constants.ach(105));

			contentBytes.AddRange(ByteConversionExtensions.IntToBytes(pStartNumber, Constants.ach(0) != 0));
			contentBytes.Add((Byte)Constants.ach(105));

			// A zero end number omits the field, so the payload ends with the start number's
			// trailing byte, e.g. operator, byte, start, byte.
			if (pEndNumber != 0)
				contentBytes.AddRange(ByteConversionExtensions.IntToBytes(pEndNumber, Constants.ach(0) != 0));

			return contentBytes.ToArray();
		}
	}
}
