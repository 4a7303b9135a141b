/*
 * Reads a successful FiscalMessage's data as Windows-1251 text without its last byte and keeps it
 * in Text. If that text is an unsigned integer, Number gets its value. Parsing runs once in the
 * constructor; failed or short replies keep Text null and Number 0.
 */
using System;

namespace Melmebex.FiscalRegister.VikiPrint
{
	/// <summary>Данные о активности кассы</summary>
	internal class ReplyParser
	{
		public ReplyParser(FiscalMessage request)
		{
			this.Request = request;
			this.ParseReply();
		}

		public FiscalMessage Request { get => this.request; private set => this.request = value; }

		public String Text { get => this.text; private set => this.text = value; }

		public UInt32 Number { get => this.number; private set => this.number = value; }

		protected void ParseReply()
		{
			if (!this.Request.IsSuccess) return;
			if (this.Request.Data.Length < 3) return;
			// For 4 data bytes "123" plus one trailing byte, Text is "123" and Number becomes 123.
			var result = System.Text.Encoding.GetEncoding(1251).GetString(this.Request.Data, 0, this.Request.Data.Length - 1);
			this.Text = result;
			if (String.IsNullOrEmpty(this.Text)) return;
			// Text with letters or a minus sign is still kept while Number stays 0.
			if (UInt32.TryParse(this.Text, out uint parsedNumber))
				this.Number = parsedNumber;
		}

		public override string ToString() =>
			$"Состояние кассы: {this.Request}{Environment.NewLine}Номер документа: {this.Text}";

		private FiscalMessage request;
		private String text;
		private UInt32 number;
	}
}
