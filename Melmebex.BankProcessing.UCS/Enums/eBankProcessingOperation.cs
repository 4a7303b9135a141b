using System.ComponentModel;

namespace Melmebex.BankProcessing.UCS.Enums
{
	/// <summary>
	/// Операции терминала UCS; описание - фрагмент команды протокола:
	/// команда = SendCmd + номер терминала (8 цифр) + код операции + параметры
	/// </summary>
	public enum eBankProcessingOperation
	{
		[Description("ESC1;p=CMD;p=")]
		SendCmd,

		/// <summary>Оплата: + сумма, коп. (12 цифр)</summary>
		[Description("1")]
		Sale,

		/// <summary>Отмена: + RRN (12) + сумма (12)</summary>
		[Description("2")]
		Cancel,

		/// <summary>Возврат: + RRN (12) + сумма (12)</summary>
		[Description("3")]
		Refund,

		/// <summary>Итоги дня (сверка итогов, закрытие смены терминала)</summary>
		[Description("4")]
		TotalReport,

		/// <summary>Журнал операций</summary>
		[Description("5")]
		JournalReport,

		/// <summary>Краткий отчёт</summary>
		[Description("6")]
		ShortReport,

		/// <summary>Номер терминала</summary>
		[Description("7")]
		ConvertString,

		/// <summary>Закрытие отчёта: + RRN</summary>
		[Description("8")]
		CloseReport,

		/// <summary>Вход: пустая команда, ответ - номер терминала</summary>
		[Description("")]
		Message
	}
}
