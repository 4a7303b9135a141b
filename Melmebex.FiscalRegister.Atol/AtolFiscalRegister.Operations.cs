using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Atol.Drivers10.Fptr;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.FiscalRegister.Atol.Models.Help;
using Melmebex.FiscalRegister.Atol.Serialization.Models.InfoContainers;
using Melmebex.FiscalRegister.Atol.Serialization.Models.Reports.Response;

namespace Melmebex.FiscalRegister.Atol
{
	public partial class AtolFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
	{
		#region Constants

		/// <summary>
		/// Имя устройства, с которым служба Melmebex.LibraryHandler запускается повторно и сама создаёт кассу АТОЛ
		/// </summary>
		public const string DEVICE_BUS_NAME = "AtolViaService";

		/// <summary>
		/// Название реквизита пользователя (тег 1085), в значении которого (тег 1086) чек хранит идентификатор команды
		/// </summary>
		private const string CommandIdAttributeName = "CommandId";

		#endregion

		#region IFiscalRegister

		public FullStatus GetFullInformation(bool canSkipRegisterParameters = false)
		{
			return RunOperation<FullStatus>("Получение полной информации о ККТ", result =>
			{
				var getErrorInfo = string.Empty;
				var shiftInfo = GetShiftInfo(ref getErrorInfo);
				if (shiftInfo == null)
				{
					IsDeviceAvailable(ref result);
					return getErrorInfo;
				}

				result.ShiftState = shiftInfo.State;
				result.ShiftNumber = shiftInfo.Number;
				result.FdLastDoc = GetJsonApiResult<FnStatusResult>(JsonTask(FptrCommands.FR_GetFnStatus), ref getErrorInfo, null)?.FnStatus?.FiscalDocumentNumber ?? 0;

				if (QueryData(Constants.LIBFPTR_DT_FN_INFO, @"LIBFPTR_DT_FN_INFO", ref getErrorInfo))
					result.FnEnd = _fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);

				if (QueryData(Constants.LIBFPTR_DT_OFD_EXCHANGE_STATUS, @"LIBFPTR_DT_OFD_EXCHANGE_STATUS", ref getErrorInfo))
				{
					result.FdUnsendCount = (uint)_fptr.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENTS_COUNT);
					result.FdUnsendFrom = result.FdUnsendCount > 0 ? _fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME) : (DateTime?)null;
				}

				var registrationError = string.Empty;
				var registration = GetRegistrationInfo(ref registrationError);
				if (registration == null)
					return canSkipRegisterParameters ? getErrorInfo : registrationError;

				result.CompanyName = registration.OrgInfo?.Name;
				result.OfdEmailSender = registration.OrgInfo?.Email;
				result.TaxationType = registration.OrgInfo?.TaxationTypes ?? eTaxationType.Undefined;
				result.AgentSign = registration.OrgInfo?.Agents;
				result.InstallPlace = registration.DeviceInfo?.PaymentsAddress;
				result.OfdServer = registration.OfdInfo?.Host;
				result.OfdPort = registration.OfdInfo?.Port.ToString();
				return getErrorInfo;
			});
		}

		public List<SaleResult> RegisterCheck(RegisterCheckInfo info)
		{
			var foundReceipts = new List<SaleResult>();
			var result = RunOperation<SaleResult>("Регистрация чека", sale => RegisterReceipt(info, sale, foundReceipts));
			result.CommandId = info.Id;
			foundReceipts.Insert(0, result);
			return foundReceipts;
		}

		public FiscalRegisterDocumentResult OpenShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
		{
			return RunOperation<FiscalRegisterDocumentResult>("Открытие смены", result =>
			{
				if (Helpers.HasDatetimeDifference(GetDeviceDateTime, SetDeviceDateTime, checkTimeDifferenceInfo, out var getErrorInfo, GetLastClosedDate, true))
					return getErrorInfo;

				return OpenShiftInternal(cashierName, cashierInn, print, ref getErrorInfo) ? FillDocumentInfo(result, getErrorInfo) : getErrorInfo;
			});
		}

		public BaseFiscalRegisterResult XReport()
		{
			return RunOperation<BaseFiscalRegisterResult>("X-отчёт", result => PrintReport(Constants.LIBFPTR_RT_X, @"LIBFPTR_RT_X"));
		}

		public BaseFiscalRegisterResult CashIncome(decimal sum, string cashierName, string cashierInn)
		{
			return RunOperation<BaseFiscalRegisterResult>("Внесение наличных", result => CashOperation(sum, cashierName, cashierInn, true));
		}

		public BaseFiscalRegisterResult CashOutcome(decimal sum, string cashierName, string cashierInn)
		{
			return RunOperation<BaseFiscalRegisterResult>("Выплата наличных", result => CashOperation(sum, cashierName, cashierInn, false));
		}

		public BaseFiscalRegisterResult PrintDocumentByNumber(uint number)
		{
			return RunOperation<BaseFiscalRegisterResult>($"Печать документа №{number} из ФН", result =>
			{
				SetParam(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, number, @"LIBFPTR_PARAM_DOCUMENT_NUMBER");
				return PrintReport(Constants.LIBFPTR_RT_FN_DOC_BY_NUMBER, @"LIBFPTR_RT_FN_DOC_BY_NUMBER");
			});
		}

		public BaseFiscalRegisterResult PrintNonFiscal(List<PrintInfo> printInfo)
		{
			return RunOperation<BaseFiscalRegisterResult>("Печать нефискального документа", result =>
			{
				var getErrorInfo = string.Empty;
				if (!ProcessErrors(_fptr.beginNonfiscalDocument, ref getErrorInfo))
					return getErrorInfo;

				foreach (var item in printInfo)
				{
					SetParam(Constants.LIBFPTR_PARAM_ALIGNMENT, (int)item.Align, @"LIBFPTR_PARAM_ALIGNMENT", item.Align.ToString());
					if (item.PrintType == ePrintType.Barcode)
					{
						SetParam(Constants.LIBFPTR_PARAM_BARCODE, item.Content, @"LIBFPTR_PARAM_BARCODE");
						SetParam(Constants.LIBFPTR_PARAM_BARCODE_TYPE, item.BarcodeType.GetValueOrDefault().ToDriverValue(), @"LIBFPTR_PARAM_BARCODE_TYPE", item.BarcodeType?.ToString());
						if (!ProcessErrors(_fptr.printBarcode, ref getErrorInfo))
							break;
					}
					else
					{
						SetParam(Constants.LIBFPTR_PARAM_TEXT, item.Content, @"LIBFPTR_PARAM_TEXT");
						SetParam(Constants.LIBFPTR_PARAM_TEXT_WRAP, (int)item.WrapType, @"LIBFPTR_PARAM_TEXT_WRAP", item.WrapType.ToString());
						if (!ProcessErrors(_fptr.printText, ref getErrorInfo))
							break;
					}

					if (item.Cut && !ProcessErrors(_fptr.cut, ref getErrorInfo))
						break;
				}

				ProcessErrors(_fptr.endNonfiscalDocument, ref getErrorInfo);
				return getErrorInfo;
			});
		}

		public BaseFiscalRegisterResult OpenCashDrawer()
		{
			return RunOperation<BaseFiscalRegisterResult>("Открытие денежного ящика", result => Execute(_fptr.openDrawer));
		}

		public OfdExchangeStatusResult ReportOfdExchangeStatus()
		{
			return RunOperation<OfdExchangeStatusResult>("Отчёт о текущем состоянии расчётов", result =>
			{
				var getErrorInfo = PrintReport(Constants.LIBFPTR_RT_OFD_EXCHANGE_STATUS, @"LIBFPTR_RT_OFD_EXCHANGE_STATUS");
				if (!string.IsNullOrEmpty(getErrorInfo))
					return getErrorInfo;

				getErrorInfo = FillDocumentInfo(result, getErrorInfo);
				if (!QueryData(Constants.LIBFPTR_DT_OFD_EXCHANGE_STATUS, @"LIBFPTR_DT_OFD_EXCHANGE_STATUS", ref getErrorInfo))
					return getErrorInfo;

				result.FdUnsendCount = (uint)_fptr.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENTS_COUNT);
				if (result.FdUnsendCount > 0)
				{
					result.FdUnsendFirstNumber = (uint)_fptr.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
					result.FdUnsendFirstAt = _fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);
				}
				return getErrorInfo;
			});
		}

		public DeviceResult<eFiscalStatus?> GetFnState()
		{
			return RunOperation<DeviceResult<eFiscalStatus?>>("Получение состояния ФН", result =>
			{
				var getErrorInfo = string.Empty;
				if (QueryData(Constants.LIBFPTR_DT_FN_INFO, @"LIBFPTR_DT_FN_INFO", ref getErrorInfo))
					result.Value = (eFiscalStatus)_fptr.getParamInt(Constants.LIBFPTR_PARAM_FN_STATE);
				return getErrorInfo;
			});
		}

		public BaseDeviceResult ResetSettings()
		{
			return RunOperation<BaseFiscalRegisterResult>("Сброс настроек ККТ", result => Execute(_fptr.initSettings));
		}

		#endregion

		#region Operations

		/// <summary>
		/// Выполняет операцию с ККТ под блокировкой: подключение, операция, данные ККТ в результат, освобождение порта
		/// </summary>
		/// <param name="processName">Название операции для журнала</param>
		/// <param name="operation">Операция; возвращает текст ошибки или пустую строку</param>
		private T RunOperation<T>(string processName, Func<T, string> operation) where T : BaseDeviceResult, new()
		{
			Logger.Debug(processName);
			TryProcessAccess(processName);

			try
			{
				var result = new T();
				if (HasConnectionError(result))
					return result;

				var getErrorInfo = operation(result);
				if (result is BaseFiscalRegisterResult fiscalRegisterResult)
					FillDeviceInfo(fiscalRegisterResult);

				LogWarningOrInfo(processName, getErrorInfo);
				result.Error = getErrorInfo;
				return result;
			}
			catch (Exception e)
			{
				Logger.Warn(e, $"{processName}: произошла ошибка");
				return new T {Error = $"{processName}: {e.Message}"};
			}
			finally
			{
				if (Settings.ReleaseConnection)
					DisconnectFromDevice();
				if (Monitor.IsEntered(_fnLockObject)) Monitor.Exit(_fnLockObject);
				Logger.Trace($"Return from {processName}");
			}
		}

		private string RegisterReceipt(RegisterCheckInfo info, SaleResult result, List<SaleResult> foundReceipts)
		{
			if (!info.ValidateCheckInfo(ref result))
				return result.Error;

			if (info.RetryForCommands != null && info.RetryForCommands.Any())
			{
				foundReceipts.AddRange(Helpers.ReadDocumentsFromFN(info.RetryForCommands, _particularFnReceiptsCache, FindReceiptByCommandId));
				if (foundReceipts.Any())
				{
					result.ForcedSuccess = true;
					return $"Чек по команде уже зарегистрирован в ФН (ФД №{string.Join(", ", foundReceipts.Select(r => r.FdNumber))}), повторно не пробивается";
				}
			}

			if (!ShiftSuccessClosed(info.CashierName, info.CashierInn, info.Print, out var getErrorInfo))
				return getErrorInfo;

			var shiftInfo = GetShiftInfo(ref getErrorInfo);
			if (shiftInfo == null || shiftInfo.State == eShiftState.Closed && !OpenShiftInternal(info.CashierName, info.CashierInn, info.Print, ref getErrorInfo))
				return getErrorInfo;

			if (Helpers.HasDatetimeDifference(GetDeviceDateTime, SetDeviceDateTime, info.Settings?.CheckTimeDifference, out getErrorInfo, null, false)
			    || !LoginOperator(info.CashierName, info.CashierInn, ref getErrorInfo))
				return getErrorInfo;

			FillDeviceInfo(result);
			var isFfd12 = result.FfdVersionValue >= eFfdMode.Ffd120;

			SetParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, (int)info.Type, @"LIBFPTR_PARAM_RECEIPT_TYPE", info.Type.ToString());
			SetParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, !info.Print, @"LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY");
			SetParam(1055, (int)info.TaxationType, @"1055", info.TaxationType.ToString());
			SetParam(1008, info.ClientContact, @"1008");
			SetParam(1227, info.ClientName, @"1227");
			SetParam(1228, info.ClientInn, @"1228");
			SetParam(1192, info.AdditionalAttribute, @"1192");
			SetParam(1085, CommandIdAttributeName, @"1085");
			SetParam(1086, info.Id.ToString(), @"1086");
			if (info.IsCorrectionReceipt && info.CorrectionInfo != null)
			{
				SetParam(1173, (int)info.CorrectionInfo.CorrectionType, @"1173");
				SetParam(1178, info.CorrectionInfo.CorrectionBaseDocDate, @"1178");
				SetParam(1179, info.CorrectionInfo.CorrectionBaseNumber, @"1179");
			}

			if (!ProcessErrors(_fptr.openReceipt, ref getErrorInfo))
				return getErrorInfo;

			if (!RegisterPositionsAndPayments(info, isFfd12, ref getErrorInfo) || !ProcessErrors(_fptr.closeReceipt, ref getErrorInfo))
			{
				var cancelError = string.Empty;
				ProcessErrors(_fptr.cancelReceipt, ref cancelError);
				return getErrorInfo;
			}

			var sale = FindReceiptByCommandId(info.Id);
			if (sale == null)
				return @"Чек закрыт, но не найден в ФН";

			result.FillLiteStatusInfo(sale);
			result.Total = sale.Total;
			result.CashAmount = sale.CashAmount;
			result.CardAmount = sale.CardAmount;
			result.PrepaidAmount = sale.PrepaidAmount;
			_particularFnReceiptsCache.SaveFnDocsToFile();
			return getErrorInfo;
		}

		private bool RegisterPositionsAndPayments(RegisterCheckInfo info, bool isFfd12, ref string getErrorInfo)
		{
			foreach (var position in info.Positions)
			{
				SetParam(Constants.LIBFPTR_PARAM_COMMODITY_NAME, position.Name, @"LIBFPTR_PARAM_COMMODITY_NAME");
				SetParam(Constants.LIBFPTR_PARAM_PRICE, position.Price, @"LIBFPTR_PARAM_PRICE");
				SetParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)position.Quantity, @"LIBFPTR_PARAM_QUANTITY");
				SetParam(Constants.LIBFPTR_PARAM_TAX_TYPE, (int)position.Tax, @"LIBFPTR_PARAM_TAX_TYPE", position.Tax.ToString());
				SetParam(1212, (int)position.PaymentObject.GetPaymentObjectByCurrentFFD(isFfd12), @"1212");
				SetParam(1214, (int)position.PaymentMethod, @"1214", position.PaymentMethod.ToString());
				if (isFfd12)
					SetParam(2108, (int)position.MeasureType, @"2108", position.MeasureType.ToString());
				if (position.AgentPositionSign != eAgentTaskSign.NONE)
					SetParam(1222, (int)position.AgentPositionSign, @"1222", position.AgentPositionSign.ToString());
				SetParam(1226, position.SupplierInn, @"1226");
				SetParam(1225, position.SupplierName, @"1225");
				SetParam(1171, position.SupplierPhone, @"1171");
				SetParam(Constants.LIBFPTR_PARAM_MARKING_CODE, position.Nomenclature?.InitialCode, @"LIBFPTR_PARAM_MARKING_CODE");
				if (!ProcessErrors(_fptr.registration, ref getErrorInfo))
					return false;
			}

			RegisterTaxSums(info);

			foreach (var payment in info.Payments)
			{
				SetParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, (int)payment.Method, @"LIBFPTR_PARAM_PAYMENT_TYPE", payment.Method.ToString());
				SetParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, payment.Amount, @"LIBFPTR_PARAM_PAYMENT_SUM");
				if (!ProcessErrors(_fptr.payment, ref getErrorInfo))
					return false;
			}
			return true;
		}

		private void RegisterTaxSum(decimal taxSum, int taxType)
		{
			if (taxSum == 0)
				return;

			var getErrorInfo = string.Empty;
			SetParam(Constants.LIBFPTR_PARAM_TAX_TYPE, taxType, @"LIBFPTR_PARAM_TAX_TYPE");
			SetParam(Constants.LIBFPTR_PARAM_TAX_SUM, taxSum, @"LIBFPTR_PARAM_TAX_SUM");
			ProcessErrors(_fptr.receiptTax, ref getErrorInfo);
		}

		private bool LoginOperator(string cashierName, string cashierInn, ref string getErrorInfo)
		{
			SetParam(1021, cashierName, @"1021");
			SetParam(1203, cashierInn, @"1203");
			return ProcessErrors(_fptr.operatorLogin, ref getErrorInfo);
		}

		private bool OpenShiftInternal(string cashierName, string cashierInn, bool print, ref string getErrorInfo)
		{
			if (!LoginOperator(cashierName, cashierInn, ref getErrorInfo))
				return false;

			SetParam(Constants.LIBFPTR_PARAM_REPORT_ELECTRONICALLY, !print, @"LIBFPTR_PARAM_REPORT_ELECTRONICALLY");
			return ProcessErrors(_fptr.openShift, ref getErrorInfo);
		}

		private CloseShiftResult CloseShiftInternal(string cashierName, string cashierInn, bool print)
		{
			var getErrorInfo = string.Empty;
			var shiftTotals = GetJsonApiResult<Models.XReport>(JsonTask(FptrCommands.FR_GetShiftTotals), ref getErrorInfo, null)?.ShiftInfo;

			if (!LoginOperator(cashierName, cashierInn, ref getErrorInfo))
				return new CloseShiftResult {Error = getErrorInfo};

			SetParam(Constants.LIBFPTR_PARAM_REPORT_ELECTRONICALLY, !print, @"LIBFPTR_PARAM_REPORT_ELECTRONICALLY");
			if (!ProcessErrors(_fptr.closeShift, ref getErrorInfo))
				return new CloseShiftResult {Error = getErrorInfo};

			var result = new CloseShiftResult(GetLastClosedCheck(getErrorInfo)) {ShiftOperations = ToShiftOperations(shiftTotals)};
			FillDeviceInfo(result);
			LogWarningOrInfo("Закрытие смены", result.Error);
			return result;
		}

		private static ShiftOperations ToShiftOperations(ShiftInfoStatusResult shiftTotals)
		{
			if (shiftTotals == null)
				return null;

			return new ShiftOperations
			       {
			       	CashIncome = new ShiftOperationItemBase {Count = shiftTotals.Income?.Count, Sum = shiftTotals.Income?.Sum},
			       	CashOutcome = new ShiftOperationItemBase {Count = shiftTotals.Outcome?.Count, Sum = shiftTotals.Outcome?.Sum},
			       	ReceiptSell = ToSellTotal(shiftTotals.Receipts?.Sell),
			       	ReceiptReturnSell = ToSellTotal(shiftTotals.Receipts?.SellReturn),
			       	ReceiptBuy = ToSellTotal(shiftTotals.Receipts?.Buy),
			       	ReceiptReturnBuy = ToSellTotal(shiftTotals.Receipts?.BuyReturn)
			       };
		}

		private static SellTotal ToSellTotal(Models.ReportTotal total)
		{
			return total == null
				? null
				: new SellTotal
				  {
				  	Count = total.Count,
				  	Sum = total.Sum,
				  	CashAmount = total.Payments?.Cash,
				  	CardAmount = total.Payments?.Electronically,
				  	PrepaidAmount = total.Payments?.Prepaid,
				  	CreditAmount = total.Payments?.Credit,
				  	OtherAmount = total.Payments?.Other
				  };
		}

		private string CashOperation(decimal sum, string cashierName, string cashierInn, bool income)
		{
			var getErrorInfo = string.Empty;
			if (!LoginOperator(cashierName, cashierInn, ref getErrorInfo))
				return getErrorInfo;

			SetParam(Constants.LIBFPTR_PARAM_SUM, sum, @"LIBFPTR_PARAM_SUM");
			return Execute(income ? (Func<int>)_fptr.cashIncome : _fptr.cashOutcome);
		}

		private string PrintReport(int reportType, string reportTypeDescription)
		{
			SetParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, reportType, @"LIBFPTR_PARAM_REPORT_TYPE", reportTypeDescription);
			return Execute(_fptr.report);
		}

		/// <summary>
		/// Выполняет команду драйвера
		/// </summary>
		/// <returns>Текст ошибки или пустая строка</returns>
		private string Execute(Func<int> driverCommand)
		{
			var getErrorInfo = string.Empty;
			ProcessErrors(driverCommand, ref getErrorInfo);
			return getErrorInfo;
		}

		/// <summary>
		/// Заполняет результат реквизитами последнего фискального документа
		/// </summary>
		/// <returns>Текст ошибки</returns>
		private string FillDocumentInfo(FiscalRegisterDocumentResult result, string getErrorInfo)
		{
			var document = GetLastClosedCheck(getErrorInfo);
			result.FdNumber = document.FdNumber;
			result.FdDate = document.FdDate;
			result.FiscalSign = document.FiscalSign;
			result.ShiftNumber = document.ShiftNumber;
			return document.Error;
		}

		#endregion

		#region Device Methods

		private bool OpenConnection(out string getErrorInfo)
		{
			getErrorInfo = string.Empty;
			_fptr = _fptr ?? new Fptr();
			ConnectToDevice();
			return ProcessErrors(_fptr.open, ref getErrorInfo);
		}

		/// <summary>
		/// Выполняет JSON-задание драйвера
		/// </summary>
		/// <typeparam name="T">Модель ответа</typeparam>
		/// <param name="json">JSON-задание</param>
		/// <param name="getErrorInfo">Для передачи информации об ошибке</param>
		/// <param name="allowedErrorCodeList">Коды ошибок, при которых задание считается выполненным</param>
		/// <returns>Ответ драйвера или null</returns>
		private T GetJsonApiResult<T>(string json, ref string getErrorInfo, int[] allowedErrorCodeList) where T : class
		{
			Logger.Debug($"JSON-задание: {json}");
			_fptr.setParam(Constants.LIBFPTR_PARAM_JSON_DATA, json);
			if (!ProcessErrors(_fptr.processJson, ref getErrorInfo, false, allowedErrorCodeList))
				return null;

			var answer = _fptr.getParamString(Constants.LIBFPTR_PARAM_JSON_DATA);
			Logger.Debug($"Ответ на JSON-задание: {answer}");
			return string.IsNullOrEmpty(answer) ? null : answer.JsonToObject<T>();
		}

		private static string JsonTask(int operation)
		{
			return $@"{{""type"": ""{FptrCommands.OperationToJson[operation]}""}}";
		}

		private bool QueryData(int dataType, string dataTypeDescription, ref string getErrorInfo)
		{
			SetParam(Constants.LIBFPTR_PARAM_DATA_TYPE, dataType, @"LIBFPTR_PARAM_DATA_TYPE", dataTypeDescription);
			return ProcessErrors(_fptr.queryData, ref getErrorInfo);
		}

		private DateTime? GetDeviceDateTime()
		{
			var getErrorInfo = string.Empty;
			return QueryData(Constants.LIBFPTR_DT_DATE_TIME, @"LIBFPTR_DT_DATE_TIME", ref getErrorInfo)
				? _fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME)
				: (DateTime?)null;
		}

		private bool SetDeviceDateTime(DateTime dateTime, out string getErrorInfo)
		{
			getErrorInfo = string.Empty;
			SetParam(Constants.LIBFPTR_PARAM_DATE_TIME, dateTime, @"LIBFPTR_PARAM_DATE_TIME");
			return ProcessErrors(_fptr.writeDateTime, ref getErrorInfo);
		}

		private ShiftInfo GetShiftInfo(ref string getErrorInfo)
		{
			if (!QueryData(Constants.LIBFPTR_DT_SHIFT_STATE, @"LIBFPTR_DT_SHIFT_STATE", ref getErrorInfo))
				return null;

			return new ShiftInfo
			       {
			       	State = (eShiftState)_fptr.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_STATE),
			       	Number = (uint)_fptr.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER),
			       	EndDateTime = _fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME)
			       };
		}

		private Models.LastFdInfo GetLastFdInfo()
		{
			var getErrorInfo = string.Empty;
			var fnStatus = GetJsonApiResult<FnStatusResult>(JsonTask(FptrCommands.FR_GetFnStatus), ref getErrorInfo, null)?.FnStatus;
			if (fnStatus == null)
				return null;

			var requestJson = $@"{{""type"": ""getFnDocument"", ""fiscalDocumentNumber"": {fnStatus.FiscalDocumentNumber}}}";
			var document = GetJsonApiResult<FiscalRegistrationDocument>(requestJson, ref getErrorInfo, null)?.DocumentTLV?.ToSaleResult();
			return document == null
				? null
				: new Models.LastFdInfo {DocNumber = fnStatus.FiscalDocumentNumber, DateTime = document.FdDate, FiscalSign = document.FiscalSign};
		}

		private FiscalRegistrationDocumentResult GetRegistrationInfo(ref string getErrorInfo)
		{
			return GetJsonApiResult<FiscalRegistrationDocumentResult>(JsonTask(FptrCommands.FR_GetRegistrationInfo), ref getErrorInfo, null);
		}

		/// <summary>
		/// Заполняет результат данными ККТ: модель, версии, заводской и регистрационный номера, ФН, организация, ОФД, наличность в кассе, время ККТ
		/// </summary>
		private void FillDeviceInfo(BaseFiscalRegisterResult result)
		{
			var getErrorInfo = string.Empty;
			result.Kkm = Name;
			result.DriverVersion = SoftwareVersion;

			var deviceInfo = GetJsonApiResult<AtolDeviceInfo>(JsonTask(FptrCommands.FR_GetDeviceInfo), ref getErrorInfo, null)?.DeviceInfo;
			if (deviceInfo != null)
			{
				result.ModelName = deviceInfo.modelName;
				result.FirmwareVersion = deviceInfo.firmwareVersion;
				result.SerialNumber = deviceInfo.serial;
				result.FfdVersion = deviceInfo.ffdVersion;
				result.LineLength = (uint)deviceInfo.receiptLineLength;
			}

			var registration = GetRegistrationInfo(ref getErrorInfo);
			if (registration != null)
			{
				result.RegNumber = registration.DeviceInfo?.RegNumber;
				result.FnNumber = registration.DeviceInfo?.FnNumber;
				result.CompanyInn = registration.OrgInfo?.Vatin;
				result.InstallAdress = registration.OrgInfo?.Address;
				result.OfdName = registration.OfdInfo?.Name;
				result.OfdInn = registration.OfdInfo?.Vatin;
			}

			if (QueryData(Constants.LIBFPTR_DT_CASH_SUM, @"LIBFPTR_DT_CASH_SUM", ref getErrorInfo))
				result.CashBalance = (decimal)_fptr.getParamDouble(Constants.LIBFPTR_PARAM_SUM);
			result.DateTimeKkm = GetDeviceDateTime();

			if (!string.IsNullOrEmpty(getErrorInfo))
				Logger.Warn($"Не удалось получить данные ККТ: {getErrorInfo}");
		}

		private void LoadRegistrationErrorResult()
		{
			_registrationErrorResult = new BaseFiscalRegisterResult();
			FillDeviceInfo(_registrationErrorResult);
		}

		/// <summary>
		/// Проверяет код маркировки в ККТ
		/// </summary>
		private eMarkingCodeOnlineValidationResult ValidateMarkCode(string markingCode, ref string getErrorInfo)
		{
			SetParam(Constants.LIBFPTR_PARAM_MARKING_CODE, markingCode, @"LIBFPTR_PARAM_MARKING_CODE");
			if (ProcessErrors(_fptr.beginMarkingCodeValidation, ref getErrorInfo))
				return (eMarkingCodeOnlineValidationResult)_fptr.getParamInt(Constants.LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT);

			getErrorInfo = $"{MarkOfflineValidationErrorText}: {getErrorInfo}";
			return eMarkingCodeOnlineValidationResult.SERVICE_ERROR;
		}

		#endregion
	}
}
