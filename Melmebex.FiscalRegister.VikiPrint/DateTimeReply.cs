/*
 * Wraps one FiscalMessage reply and, if it succeeded, reads its data as Windows-1251 text split on
 * carriage returns into a number, a text field and a date with time. Parsing runs once in the
 * constructor. Any part that fails to parse keeps its default, and the time is applied only when
 * the date parsed.
 */
using System;
using System.Globalization;
using System.Text;

namespace Melmebex.FiscalRegister.VikiPrint
{
	/// <summary>Данные об открытом документе</summary>
	internal class DateTimeReply
	{
		public DateTimeReply(FiscalMessage frame)
		{
			this.Frame = frame;
			this.ParseFields();
		}

		public FiscalMessage Frame { get => this.frame; private set => this.frame = value; }

		public uint Number { get => this.number; private set => this.number = value; }

		public string Text { get => this.text; private set => this.text = value; }

		public DateTime? Date { get => this.date; private set => this.date = value; }

		protected void ParseFields()
		{
			if (!this.Frame.IsSuccess) return;
			// Data shorter than two bytes, or fewer than four carriage-return parts, leaves Number
			// 0, Text null and Date null.
			if (this.Frame.Data.Length < 2) return;
			var str = Encoding.GetEncoding(1251).GetString(this.Frame.Data, 0, this.Frame.Data.Length);
			string[] separated = str.Split((Char)(13));
			if (separated.Length < 4) return;

			if (UInt32.TryParse(separated[0], out uint voucherNum))
				this.Number = voucherNum;

			if (separated.Length >= 2)
				this.Text = separated[1];

			// The date is rebuilt from year, month and day only; a six-digit field such as 240315
			// gives day 15 and month 03.
			if (separated.Length >= 3 && DateTime.TryParseExact(separated[2], "yyMMdd", new CultureInfo("ru-RU"), DateTimeStyles.None, out var parsedDate))
				this.Date = new DateTime(parsedDate.Year, parsedDate.Month, parsedDate.Day);

			// Colons are escaped because custom TimeSpan formats need literal separators;
			// "13:05:30" adds 47,130,000 ms, and a null Date stays null.
			if (separated.Length >= 4 && TimeSpan.TryParseExact(separated[3], "hh\\:mm\\:ss", new CultureInfo("ru-RU"), out var parsedTime))
				this.Date = this.Date?.AddMilliseconds(parsedTime.TotalMilliseconds);
		}

		public override string ToString() =>
			$"Код запроса статуса: {this.Frame}{Environment.NewLine}Номер чека: {this.Number}{Environment.NewLine}Номер смены: {this.Text}{Environment.NewLine}Дата и время: {this.Date}";

		private FiscalMessage frame;
		private uint number;
		private String text;
		private DateTime? date;
	}
}
