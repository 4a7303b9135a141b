namespace Melmebex.FiscalRegister.VikiPrint.Enums
{
	/// <summary>
	/// Команды.
	/// </summary>
	enum eCommandType
	{
		/// <summary>
		/// Неизвестная команда.
		/// </summary>
		Unknown = 0x00,

		#region Служебные команды.

		/// <summary>
		/// Пинг.
		/// </summary>
		Ping = 0x05,

		/// <summary>
		/// Прогон бумаги.
		/// </summary>
		FeedPaper = 0x0A,

		#endregion

		#region Запрос информации или состояния ККТ

		/// <summary>
		/// Запрос состояния ККТ.
		/// </summary>
		GetStatus = 0x00,

		/// <summary>
		/// Запрос сменных регистров ККТ.
		/// </summary>
		GetShiftRegisters = 0x01,

		/// <summary>
		/// Запрос постоянных параметров ККТ.
		/// </summary>
		GetKktInfo = 0x02,

		/// <summary>
		/// Запрос текущего состояния фискального чека.
		/// </summary>
		GetReceiptInfo = 0x03,

		/// <summary>
		/// Запрос постоянных параметров принтера.
		/// </summary>
		GetPrinterInfo = 0x04,

		/// <summary>
		/// Запрос статуса и ошибок ФР.
		/// </summary>
		GetErrorExt = 0x06,

		#endregion

		#region Операции с настройками

		/// <summary>
		/// Начать сеанс работы с ККТ.
		/// </summary>
		BeginSession = 0x10,

		/// <summary>
		/// Чтение значения из таблицы настроек ККТ.
		/// </summary>
		ReadSettingsTable = 0x11,

		/// <summary>
		/// Сохранение нового значения в таблицу настроек ККТ.
		/// </summary>
		WriteSettingsTable = 0x12,

		/// <summary>
		/// Читать дату и время.
		/// </summary>
		ReadDateTime = 0x13,

		/// <summary>
		/// Установить дату и время.
		/// </summary>
		WriteDateTime = 0x14,

		#endregion

		#region Открытие и закрытие смены. Отчеты

		/// <summary>
		/// Печать X-отчета.
		/// </summary>
		XReport = 0x20,

		/// <summary>
		/// Закрытие смены.
		/// </summary>
		CloseShift = 0x21,

		/// <summary>
		/// Открытие смены.
		/// </summary>
		OpenShift = 0x23,

		/// <summary>
		/// Добавление отраслевой информации в чек.
		/// </summary>
		AddPositionInfo = 0x24,

		#endregion

		#region Работа с чеком

		/// <summary>
		/// Открытие чека.
		/// </summary>
		OpenReceipt = 0x30,

		/// <summary>
		/// Закрытие чека.
		/// </summary>
		CloseReceipt = 0x31,

		/// <summary>
		/// Прервать печать чека.
		/// </summary>
		CancelReceipt = 0x32,

		/// <summary>
		/// Резка.
		/// </summary>
		Cut = 0x34,

		#endregion

		#region Печать

		/// <summary>
		/// Печать строки.
		/// </summary>
		PrintText = 0x40,

		/// <summary>
		/// Печать штрихкода.
		/// </summary>
		PrintBarcode = 0x41,

		/// <summary>
		/// Добавить позицию в чек.
		/// </summary>
		AddPosition = 0x42,

		/// <summary>
		/// Получить сумму чека.
		/// </summary>
		SubTotal = 0x44,

		/// <summary>
		/// Добавить оплату.
		/// </summary>
		Pay = 0x47,

		/// <summary>
		/// Внесение и выплата наличности.
		/// </summary>
		OutInComeCash = 0x48,

		/// <summary>
		/// Открытие дубликата документа.
		/// </summary>
		OpenDocCopy = 0x53,

		/// <summary>
		/// Печать OFD атрибута.
		/// </summary>
		PrintOFDAttribute = 0x57,

		/// <summary>
		/// Открыть чек коррекции.
		/// </summary>
		OpenCorrectionReceipt = 0x58,

		/// <summary>
		/// Отчёт об обмене с ОФД.
		/// </summary>
		OfdExchangeReport = 0x59,
		#endregion

		#region Настройка и системные команды

		/// <summary>
		/// Регистрация ККТ.
		/// </summary>
		Registration = 0x60,

		/// <summary>
		/// Сбросить настройки.
		/// </summary>
		ResetSettings = 0x63,

		#endregion

		#region Работа с ФН и ОФД

		/// <summary>
		/// Печать внутренних документов ФН.
		/// </summary>
		PrintFnDocument = 0x73,

		/// <summary>
		/// Чтение данных из ФН (регистрационные данные, номер ФН и т.д.).
		/// </summary>
		ReadFnData = 0x78,

		/// <summary>
		/// Операции с маркированными товарами (ФФД 1.2).
		/// </summary>
		MarkingFFD12 = 0x79,

		/// <summary>
		/// Открыть денежный ящик.
		/// </summary>
		OpenCashDrawer = 0x80,

		/// <summary>
		/// Ресет.
		/// </summary>
		Restart = 0x9C,

		// Имена тех же команд в других файлах драйвера
		None = Unknown,
		ConnectionCheck = Ping,
		CheckConnection = Ping,
		ANSWER_SIMPLE = Ping,
		eFM051CmdGetDiagnosticReport = Ping,
		GET_STATUS = GetStatus,
		eCmdGetGeneralAreasStatuses = GetKktInfo,
		getAmountsInCashRegister = GetReceiptInfo,
		GET_PRINTER_STATUS = GetPrinterInfo,
		ReadFiscalNumber = GetErrorExt,
		eFM051CmdSetDeviceDateTime = BeginSession,
		eFM051CmdReadBonData = ReadSettingsTable,
		DailyReport = WriteSettingsTable,
		Info = ReadDateTime,
		SetDateTime = WriteDateTime,
		eFM051CmdCommentCmd = CloseShift,
		eFM051CmdChangeMaster = OpenShift,
		RegisterCheckProduct = AddPositionInfo,
		ReceiptTotalAmount = OpenReceipt,
		StartRegisterCheck = CloseReceipt,
		CLOSE_DOCUMENT = CloseReceipt,
		EndPrint = CloseReceipt,
		CANCEL = CancelReceipt,
		CUT_PAPER = Cut,
		DrawingText = PrintText,
		RegisterCheckPosition = AddPosition,
		RegisterCheckSum = Pay,
		eFM051CmdCash = OutInComeCash,
		eFM051CmdSerialiseReceiptCmd = OpenDocCopy,
		BuildCheck = OpenCorrectionReceipt,
		SendText = OfdExchangeReport,
		Fiscalization = Registration,
		GET_FN_INFO = ReadFnData,
		PeriodReport = ReadFnData,
		FSFlashStorage = MarkingFFD12,
		OpenBox = OpenCashDrawer
		#endregion

	}
}
