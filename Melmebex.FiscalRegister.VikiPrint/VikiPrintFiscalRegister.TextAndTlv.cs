/*
 * Prints text through the device, reads the receipt header and collects the fiscal document's TLV
 * records, all over the shared connection. PrintText reads the line width and optionally opens a
 * print session. It then splits and wraps the text, sends each non-empty line, and closes the
 * session. ReadHeaderText joins two header fields. ReadTlvRecords selects a document with command
 * 13 and then reads records with command 14 until a reply is empty or fails. When totals are
 * checked, it repeats the whole read up to three times until ValidateTotal matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.VikiPrint.Enums;

namespace Melmebex.FiscalRegister.VikiPrint
{
	public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
	{
		private BaseFiscalRegisterResult PrintText(string text, eAlignType align = eAlignType.Left,
			eWrapType wrapType = eWrapType.Word, uint lineLength = 4, bool useFeed = true)
		{
			// GetLineWidth falls back to 63 when the reply carries no quantity.
			var lineWidth = GetLineWidth(1);
			logger.Info($"PaperTapeTries: {lineWidth}");

			if (useFeed)
			{
				var initResult = ExecuteCommand(new LineItemCommand(AttributeFlags.Normal, null, null, null, null), out _);
				if (!initResult.Success)
					return new BaseFiscalRegisterResult
					{
						Error = msg.print_failed_to_init_print_message
					};
			}

			// Environment.NewLine is listed before "\n" and "\r", so a platform "\r\n" splits
			// once. Any other pairing yields an empty piece, which is skipped below.
			var lines = text.Split(new[] { "<!CB>", Environment.NewLine, "\n", "\r" },
				StringSplitOptions.None);

			for (var i = 0; i < lines.Length; i++)
			{
				var line = lines[i];
				// Wrapping uses a fixed 62 characters, not the queried width. Only lines shorter
				// than the width are aligned.
				var wrappedLines = line.WrapStringByLines(62, wrapType).ToList();
				if (wrappedLines.Count == 0)
					continue;
				foreach (var textLine in wrappedLines)
				{
					if (string.IsNullOrEmpty(textLine))
						continue;
					var line1 = textLine;
					if (line1.Length < lineWidth)
						line1 = line1.AlignText(align, (int)lineWidth);
					connection.Process(new OperatorCommand(line1, MapStatusCode(lineLength)), false, true, 6);
				}
			}

			if (useFeed)
			{
				// The end command's result becomes the method's result. Without useFeed, the
				// method reports success no matter what the per-line sends returned.
				return ExecuteCommand(new PrintCommand(eCommandType.EndPrint, new byte[0]), out _);
			}

			return new BaseFiscalRegisterResult();
		}

		private uint GetLineWidth(int fieldNumber = 1)
		{
			var result = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.LineWidth, fieldNumber), false, false, 6));
			var width = result.Quantity;

			if (width == null)
				return 63;
			return width.GetValueOrDefault();
		}

		private string ReadHeaderText()
		{
			var error = string.Empty;
			var header = string.Empty;
			// If either read fails validation, the whole header is returned as an empty string.
			// This holds even when the first field was already read.
			var printTitle = new ReplyParser(connection.Process(new IntegerCommand(18, 2), false, false, 6));
			if (!ValidateResult(printTitle.Request, ref error))
				return string.Empty;
			if (printTitle.Request.IsSuccess)
			{
				header = printTitle.Text?.Trim();
			}

			var secondHeader = new ReplyParser(connection.Process(new IntegerCommand(18, 3), false, false, 6));
			if (!ValidateResult(secondHeader.Request, ref error))
				return string.Empty;
			// A missing or empty second field leaves the first field alone. Otherwise the two
			// fields are joined by a newline.
			if (!secondHeader.Request.IsSuccess || string.IsNullOrEmpty(secondHeader.Text))
				return header;

			if (string.IsNullOrEmpty(header))
			{
				header = secondHeader.Text?.Trim();
			}
			else
			{
				header = $"{header}{Environment.NewLine}{secondHeader.Text?.Trim()}";
			}

			return header;
		}

		/// <summary>
		/// Returns true only when a 1020 record exists alongside other records. The 1043 values in
		/// nested records must sum to 1020 when both are rounded to two places. For example, 1020
		/// "150.00" with nested 1043 values "100.5" and "49.5" gives 150 = 150. Values that fail to
		/// parse, including signed ones, count as 0.
		/// </summary>
		private bool ValidateTotal(List<TLVData> dataList)
		{
			var mainData = dataList.FirstOrDefault(x => x.Tag == 1020);
			var otherData = dataList.Where(x => x.Tag != 1020)
				.ToList();
			var totalSum = (double)0;
			if (mainData == null || !otherData.Any())
				return false;
			foreach (var tlvData in otherData)
			{
				switch (tlvData.Value)
				{
					case STLVData stlvData:
						var data =
							stlvData.TlvDatas.FirstOrDefault(x => x.Tag == 1043);
						if (data != null && double.TryParse(data.ValueString,
								NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var sum))
							totalSum += sum;
						break;
				}
			}

			double.TryParse(mainData.ValueString,
				NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var keySum);
			logger.Debug($"{keySum}-{totalSum}");
			return Math.Round(totalSum, 2).Equals(Math.Round(keySum, 2));
		}

		private bool ReadTlvRecords(uint documentNumber, bool checkTotal, out List<TLVData> sTlvData, ref string error)
		{
			sTlvData = new List<TLVData>();

			var tries = 0;

			while (true)
			{
				if (tries > 0)
					logger.Warn(msg.fr_fail_to_get_lines + $" {tries + 1}");

				sTlvData.Clear();

				// Selects the document whose records the following command 14 calls return.
				var answer = new FiscalResponse(connection.Process(new NumericParamsCommand(13, (int)documentNumber, 0),
					false, false, 6), 0);
				if (!answer.Frame.IsSuccess)
				{
					if (!ValidateResult(answer.Frame, ref error)) return false;
				}

				var tlvAnswer = new FiscalResponse(connection.Process(new NumericParamsCommand(14, 0, 0),
					false, false, 6), 14);

				while (tlvAnswer.Frame.Data.Length != 0 && tlvAnswer.Frame.IsSuccess)
				{
					if (tlvAnswer.TlvData != null)
					{
						// Records are kept only if the document selection succeeded. The loop
						// still drains the records either way.
						if (answer.Frame.IsSuccess)
						{
							sTlvData.Add(tlvAnswer.TlvData);
						}
					}
					tlvAnswer = new FiscalResponse(connection.Process(new NumericParamsCommand(14, 0, 0),
						false, false, 6), 14);
				}

				// Error code 62 ends the read without being validated.
				if (!tlvAnswer.Frame.IsSuccess && (int)tlvAnswer.Frame.ErrorCode != 62)
				{
					if (!ValidateResult(tlvAnswer.Frame, ref error)) return false;
				}

				logger.Debug($"Tlv items: {sTlvData.ToJson()}");
				tries++;

				if (!checkTotal)
					return true;

				// check sum
				if (ValidateTotal(sTlvData))
					return true;

				// After the third pass the method returns true even if the totals still differ.
				// The list then holds the last pass's records.
				if (tries >= 3)
					return true;
			}
		}
	}
}
