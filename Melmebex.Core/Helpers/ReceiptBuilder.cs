/*
 * Builds receipt text in a StringBuilder, fitting content to the line width given at construction.
 * Receipt returns everything appended so far.
 */
using System;
using System.Text;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Helpers
{
	public class ReceiptBuilder
	{
		private int _lineCharMax;
		private StringBuilder _stringBuilder = new StringBuilder();

		public ReceiptBuilder(int lineChars)
		{
			_lineCharMax = lineChars;
		}

		public void AppendDashesLine()
		{
			_stringBuilder.AppendLine(new string('-', _lineCharMax));
		}

		public void AppendEqualsLine()
		{
			_stringBuilder.AppendLine(new string('=', _lineCharMax));
		}

		public void Append(string text, eAlignType alignType = eAlignType.Left)
		{
			// Unlike the AppendLine overloads, this adds no line break.
			_stringBuilder.Append(text.AlignText(alignType, _lineCharMax));
		}

		public void AppendLine(string text, eAlignType alignType = eAlignType.Left)
		{
			if (string.IsNullOrEmpty(text))
				return;

			// The "&nbsp;" marker is stripped after splitting. Chunks left empty or blank are
			// dropped, so no blank lines are written.
			var chunks = text.WholeChunks(_lineCharMax, true);
			foreach (var chunk in chunks)
			{
				var c = chunk.Replace("&nbsp;", string.Empty);
				if (!string.IsNullOrEmpty(c) && !string.IsNullOrWhiteSpace(c))
					_stringBuilder.AppendLine(c.AlignText(alignType, _lineCharMax));
			}
		}

		public void AppendLineWithoutFormatting(string text)
		{
			if (string.IsNullOrEmpty(text))
				return;
			_stringBuilder.AppendLine(text);
		}

		public void AppendLine(string key, string value, bool skipIfEmpty = true)
		{
			if (string.IsNullOrEmpty(value))
			{
				if (skipIfEmpty)
					return;
				// When empty values are kept, the key is padded to the full width so the line
				// still spans the receipt.
				_stringBuilder.AppendLine(key.PadRight(_lineCharMax));
				return;
			}

			if ((key + value).Length <= _lineCharMax)
			{
				// Example with width 32: key "Total:" (6 chars) plus value "12.50" fits, so the
				// value is padded to 26 chars and ends at the right edge.
				_stringBuilder.AppendLine(key + value.PadLeft(_lineCharMax - key.Length));
				return;
			}

			// When the pair is too long, the first line is filled with the start of the value. The
			// rest goes out in chunks on their own lines, with no key and no alignment.
			_stringBuilder.AppendLine(key + value.Substring(0, _lineCharMax - key.Length));

			var tmpValue = value.Substring(_lineCharMax - key.Length);
			var valueParts = tmpValue.WholeChunks(_lineCharMax, true);

			foreach (var valuePart in valueParts)
			{
				_stringBuilder.AppendLine(valuePart);
			}
		}

		public string Receipt => _stringBuilder.ToString();
	}
}
