/*
 * Drives an ATOL fiscal register through the Atol.Drivers10 IFptr driver: Init builds the driver
 * object, reads the JSON connection settings and pings the device, then the public operations
 * (ping, shift close, marking code checks, clock setting, registration) each run the same pattern.
 * Every operation first takes the shared _fnLockObject monitor through TryProcessAccess, checks
 * the driver and connection, calls the driver, and in its finally block releases the monitor and,
 * when Settings.ReleaseConnection is on, destroys the driver object. Driver return codes go
 * through ProcessErrors, HandleErrors and GetLastDriverError, which turn negative codes into text
 * and also set the shared Error property. Documents already read from the fiscal storage are kept
 * in _particularFnReceiptsCache so that receipt lookups by command id can skip repeat reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Atol.Drivers10.Fptr;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Newtonsoft.Json;

namespace Melmebex.FiscalRegister.Atol
{
	// ReSharper disable once UnusedMember.Global
	public partial class AtolFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
	{
		#region Constants

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Milliseconds to wait both for the operation lock in TryProcessAccess and for the ping
		/// task in Ping; the constructor sets it to 60000, so a stuck operation blocks others for
		/// up to one minute before the process is ended.
		/// </summary>
		private int _lockTimeout;
		private static readonly string MarkOfflineValidationErrorText = "Ошибка распознавания кода маркировки";
		private static readonly string MarkOnlineValidationErrorText = "Ошибка проверки кода маркировки на интернет-сервисе";
		private static readonly string MarkError8005DefaultText = "Ошибка проверки TLV-тега";
		private static readonly string DriverNotFoundErrorText = "Не найден драйвер ККТ АТОЛ 10";
		private static readonly int DriverDefaultInternetTimeout;
		private static readonly int MarkOnlineValidationTimeout;
		private static readonly int ErrorCodeNotFountFileForCorrectOperation;
		/// <summary>
		/// Device parameter ids sent in Registration when the request carries OKP server data: id 1
		/// carries the server address and id 2 its port.
		/// </summary>
		private static readonly int OkpServerAddressSettingId = 1;
		private static readonly int OkpServerPortSettingId = 2;
		
		#endregion
		
		#region Fields

		/// <summary>
		/// Created in Init and recreated by Ping when DisconnectFromDevice has set it to null, so
		/// any method that uses it directly relies on a prior Ping or HasConnectionError.
		/// </summary>
		private IFptr _fptr; //Драйвер АТОЛ 10
		/// <summary>
		/// Set once Init sees the driver library is missing; from then on CheckDriver fails every
		/// operation with DriverNotFoundErrorText.
		/// </summary>
		private bool _driverNotFound;
		/// <summary>
		/// Monitor that serializes all device operations; it is entered in TryProcessAccess and
		/// left in each public method's finally block, only if the current thread holds it.
		/// </summary>
		private readonly object _fnLockObject;
		/// <summary>
		/// Filled lazily by LoadRegistrationErrorResult through GetRegistrationErrorResult and then
		/// reused for every later registration.
		/// </summary>
		private BaseFiscalRegisterResult _registrationErrorResult;
		/// <summary>
		/// Driver error codes that GetLastDriverError reports as no error at all, returning an
		/// empty ErrorInfo and leaving Error untouched.
		/// </summary>
		private readonly int[] _ignoredErrorCodeList = {-3837};
		private FnReceiptsCache _particularFnReceiptsCache; //Кеширование чеков из ФН для ускорения обработки запросов
		#endregion

		#region Properties
		
		public override eDeviceType Type => eDeviceType.FiscalRegister;
		
		public override string Name => "АТОЛ";
		public override eConnectionType ConnectionType => eConnectionType.Com;
		
		public FiscalRegisterSettings Settings { get; private set; }
		#endregion

		#region Constructors

		public AtolFiscalRegister()
		{
			_lockTimeout = 60000;
			_fnLockObject = new object();
			Settings = new FiscalRegisterSettings();
			Logger.Debug("Инициализация объекта");
		}
		#endregion

		#region Non-public Methods
		
		/// <summary>
		/// Without settings the device is left in the Error state and IsInitialized stays false; a
		/// JSON text that deserializes to null falls back to default settings over USB. After the
		/// first forced Ping, the periodic check task starts only when the connection is kept open
		/// between operations; with ReleaseConnection the connection is closed right away and
		/// reopened per operation.
		/// </summary>
		public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
		{
			Logger.Debug($@"{nameof(startPeriodicPing)}={startPeriodicPing}{(string.IsNullOrEmpty(jsonSettings) ? string.Empty : @", " + nameof(jsonSettings) + @": " + jsonSettings)}");

			try
			{
				// The receipt cache and driver object are rebuilt on every Init, so earlier cached
				// documents are dropped.
				_particularFnReceiptsCache = new FnReceiptsCache();

				_fptr = new Fptr();
				SoftwareVersion = _fptr.version();
				ModelName = Name;

				if (string.IsNullOrEmpty(jsonSettings))
				{
					State = eDeviceStatus.Error;
					Logger.Warn(@"Не переданы настройки подключения к фискальному устройству");
					return new PollDeviceInfo {Result = false};
				}
				else
				{
					var settings = JsonConvert.DeserializeObject<FiscalRegisterSettings>(jsonSettings);
					if (settings == null)
					{
						settings = new FiscalRegisterSettings();
						settings.ConnectionType = eConnectionType.Usb;
					}

					Settings = settings;
				}

				var res = Ping(true);
				Logger.Log(res.Result ? LogLevel.Info : LogLevel.Warn, @"Initialization " + (res.Result ? @"complete" : @"failed"));

				if (startPeriodicPing && !Settings.ReleaseConnection) //Включает задачу проверки устройства
				{
					CheckPeriod = 0;
					RunCheckTask();
				}

				if (Settings.ReleaseConnection)
					DisconnectFromDevice();

				IsInitialized = true;
				return res;
			}
			catch (System.IO.FileNotFoundException e)
			{
				Logger.Warn(e, "Initialization failed");
				State = eDeviceStatus.Error;
				_driverNotFound = true;
				Error = DriverNotFoundErrorText;
				return new PollDeviceInfo //Если драйвер не найден = нет смысла работать дальше
				{
					Result = false,
					Error = DriverNotFoundErrorText
				};
			}
			catch (Exception e)
			{
				Logger.Warn(e, "Initialization failed");
				State = eDeviceStatus.Error;
				// Other load failures whose message names the Fptr10 library are treated the same
				// as a missing driver, so the caller gets the fixed driver-not-found text instead
				// of the raw message.
				var isAtolError = e.Message.Contains("Fptr10");
				if (isAtolError)
					_driverNotFound = true;
				return new PollDeviceInfo
				{
					Result = false,
					Error = _driverNotFound ? DriverNotFoundErrorText : e.Message
				};
			}
		}

		/// <summary>
		/// Pushes connection settings into the driver one by one and commits them with
		/// applySingleSettings; the model is always auto-detected. COM uses the port number and
		/// baud rate enum values as integers, TCP uses IP and port, USB only selects the port kind,
		/// and Vcom sets nothing beyond the model.
		/// </summary>
		private void ConnectToDevice()
		{
			Logger.Debug($@"Параметры подключения к фискальному устройству: {Settings}");
			_fptr.setSingleSetting(Constants.LIBFPTR_SETTING_MODEL, Constants.LIBFPTR_MODEL_ATOL_AUTO.ToString());

			switch (Settings.ConnectionType)
			{
				case eConnectionType.Com:
					_fptr.setSingleSetting(Constants.LIBFPTR_SETTING_PORT, Constants.LIBFPTR_PORT_COM.ToString());

					_fptr.setSingleSetting(Constants.LIBFPTR_SETTING_COM_FILE, ((int)Settings.SerialPort).ToString());
					_fptr.setSingleSetting(Constants.LIBFPTR_SETTING_BAUDRATE, ((int)Settings.Baud).ToString());
					break;
				case eConnectionType.Tcp:
					_fptr.setSingleSetting(Constants.LIBFPTR_SETTING_PORT, Constants.LIBFPTR_PORT_TCPIP.ToString());

					_fptr.setSingleSetting(Constants.LIBFPTR_SETTING_IPADDRESS, Settings.IP);
					_fptr.setSingleSetting(Constants.LIBFPTR_SETTING_IPPORT, Settings.Port.ToString());
					break;
				case eConnectionType.Vcom:
					break;
				case eConnectionType.Usb:
					_fptr.setSingleSetting(Constants.LIBFPTR_SETTING_PORT, Constants.LIBFPTR_PORT_USB.ToString());
					break;
			}

			_fptr.applySingleSettings();
		}

		/// <summary>
		/// Called by the base class's periodic check task; it reuses Ping without forcing.
		/// </summary>
		protected override void DoCheck()
		{
			Ping();
		}

		/// <summary>
		/// Возвращает true в случае удачной связи с устройством
		/// </summary>
		/// <returns></returns>
		public override PollDeviceInfo Ping(bool forced = false)
		{
			Logger.Trace("Ping");
			TryProcessAccess("Ping");
			var getInfo = string.Empty;
			try
			{
				// Recreates the driver object when DisconnectFromDevice cleared it, which happens
				// after each operation in ReleaseConnection mode.
				_fptr = _fptr ?? new Fptr();
				
				string driverInfo;
				if (!CheckDriver(out driverInfo))
					return new PollDeviceInfo {Error = driverInfo};
				var cancellationToken = new CancellationTokenSource();
				var getInfoTask = new Task<PollDeviceInfo>(() =>
				                                   {
				                                   	if (!OpenConnection(out getInfo))
				                                   		return new PollDeviceInfo { Error = getInfo };

				                                   	State = eDeviceStatus.Ok;
				                                   	return new PollDeviceInfo
				                                   	       {
				                                   	       	Result = true
				                                   	       };

				                                   }, cancellationToken.Token);
				getInfoTask.Start();

				if (getInfoTask.Wait(_lockTimeout, cancellationToken.Token))
					return getInfoTask.Result;
				
				Logger.Warn(@"Return in timeout");
				ExitApplication();
				cancellationToken.Cancel();
				return new PollDeviceInfo
				{
					Error = @"Производится проверка ФР.",
					Result = false
				};
			}
			catch (Exception e)
			{
				return new PollDeviceInfo
				{
					Result = false,
					Error = e.Message
				};
			}
			finally
			{
				if (Settings.ReleaseConnection)
					DisconnectFromDevice();
				if (Monitor.IsEntered(_fnLockObject)) Monitor.Exit(_fnLockObject);
				Logger.Trace($@"Ping finished");
			}
		}

		/// <summary>
		/// Refuses to close the shift when the device clock differs from the expected time beyond
		/// what the helper accepts, returning the helper's text; the helper gets the device clock
		/// getter and setter so it can read or correct the time. The actual close is done by
		/// CloseShiftInternal.
		/// </summary>
		public CloseShiftResult CloseShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
		{
			Logger.Debug($"{nameof(CloseShift)}({cashierName}, {cashierInn}, {print}), {(checkTimeDifferenceInfo != null ? $"{nameof(checkTimeDifferenceInfo)}: {checkTimeDifferenceInfo.ToJson(false, false, false, true)}" : string.Empty)}");
			TryProcessAccess("Внесение кассы");
			
			try
			{
				var result = new CloseShiftResult();
				
				if (HasConnectionError(result))
					return result;

				if (Helpers.HasDatetimeDifference(GetDeviceDateTime, SetDeviceDateTime, checkTimeDifferenceInfo, out var timeError, null, false))
					return new CloseShiftResult {Error = timeError};

				return CloseShiftInternal(cashierName, cashierInn, print);
			}
			catch (Exception e)
			{
				Logger.Warn(e, "Ошибка при закрытии смены");
				return new CloseShiftResult{Error = $@"Ошибка при закрытии смены: {e.Message}"};
			}
			finally
			{
				
				if (Settings.ReleaseConnection)
					DisconnectFromDevice();
				if (Monitor.IsEntered(_fnLockObject)) Monitor.Exit(_fnLockObject);
				Logger.Trace(@"Return from CloseShift");
			}
		}

		/// <summary>
		/// Проверяет коды маркировки на предмет валидности через ОФД
		/// </summary>
		/// <param name="markingCodes">Распознанные кода маркировки</param>
		/// <returns></returns>
		public MarkValidationResult ValidateMarkingCodes(List<string> markingCodes)
		{
			// Codes are checked one at a time; at the first code that produces error text the loop
			// stops, so the result holds verdicts only for the codes before it plus the error
			// text.
			Logger.Debug($"{nameof(ValidateMarkingCodes)}({string.Join(@";", markingCodes)})");

			TryProcessAccess("Проверка кодов маркировки");
			
			try
			{
				var getErrorInfo = string.Empty;
				var result = new MarkValidationResult();

				if (HasConnectionError(result))
					return result;

				foreach (var markingCode in markingCodes)
				{
					var validationResult = ValidateMarkCode(markingCode, ref getErrorInfo);
					// getErrorInfo is passed by ref and never reset, so any error text left by one
					// code ends the loop.
					if (!string.IsNullOrEmpty(getErrorInfo))
					{
						result.Error = getErrorInfo;
						break;
					}

					result.ValidationResultDictionary.Add(markingCode, validationResult);
				}

				FillDeviceInfo(result);

				LogWarningOrInfo("Проверка кодов маркировки", getErrorInfo);
				return result;
			}
			catch (Exception e)
			{
				Logger.Warn(e,@"При валидации произошла ошибка");
				return new MarkValidationResult{Error = $"При валидации произошла ошибка: {e.Message}"};
			}
			finally
			{
				if (Settings.ReleaseConnection)
					DisconnectFromDevice();
				if (Monitor.IsEntered(_fnLockObject)) Monitor.Exit(_fnLockObject);
				Logger.Trace(@"Return from ValidateMarkingCodes");
			}
		}

		public BaseFiscalRegisterResult SetDateTime(DateTime dateTime)
		{
			Logger.Debug($"{nameof(SetDateTime)}: {dateTime}");

			TryProcessAccess("Установка даты/времени на кассе");
			
			try
			{
				var getErrorInfo = string.Empty;
				var result = new BaseFiscalRegisterResult();

				if (HasConnectionError(result))
					return result;
				
				// SetDeviceDateTime reports failure only through its out text, which becomes the
				// result's Error; an empty text means success.
				SetDeviceDateTime(dateTime, out getErrorInfo);

				FillDeviceInfo(result);
				LogWarningOrInfo("Установка даты/времени на кассе", getErrorInfo);
				result.Error = getErrorInfo;
				return result;
			}
			catch (Exception e)
			{
				Logger.Warn(e, "При установке даты/времени произошла ошибка");
				return new BaseFiscalRegisterResult{Error = $"При установке даты/времени произошла ошибка: {e.Message}"};
			}
			finally
			{
				if (Settings.ReleaseConnection)
					DisconnectFromDevice();
				if (Monitor.IsEntered(_fnLockObject)) Monitor.Exit(_fnLockObject);
				Logger.Trace(@"Return from SetDateTime");
			}
		}

		public BaseDeviceResult PreRegistrationChecks(FiscalizationForm registrationInfo)
		{
			return new BaseDeviceResult();
		}

		/// <summary>
		/// Регистрация ККТ или печать документа
		/// </summary>
		/// <param name="registrationInfo">Информация для регистрации ККТ или печати документа</param>
		/// <returns></returns>
		public FiscalRegisterDocumentResult Registration(FiscalizationForm registrationInfo)
		{
         Logger.Debug($"{nameof(Registration)}: {registrationInfo.ToJson(false, false, false, true)}");

         TryProcessAccess("Регистрация ККТ");

         try
         {
            var getErrorInfo = string.Empty;
				var result = new FiscalRegisterDocumentResult
				             {
				             	Error = getErrorInfo
				             };

				if (HasConnectionError(result))
					return result;

				var registrationErrorResult = GetRegistrationErrorResult();
				
				if (Helpers.CheckRegistrationInfo(registrationInfo, registrationErrorResult, out getErrorInfo))
				{
					var registrationJson = registrationInfo.ToFiscalRegistration().ToJson(true, false, false, true);

               // The code in ErrorCodeNotFountFileForCorrectOperation is passed as allowed, so a
               // driver error with that code does not count as a registration failure.
               var registrationData = GetJsonApiResult<FiscalizationResult>(registrationJson, ref getErrorInfo, new[] {ErrorCodeNotFountFileForCorrectOperation});

					if (string.IsNullOrEmpty(getErrorInfo) && registrationInfo.OKP != null)
					{
						var networkInfo = new FiscalRegistrationRequestTemplate();
						if (!string.IsNullOrEmpty(registrationInfo.OKP.Server))
							networkInfo.DeviceParameters.Add(new DeviceParameter(OkpServerAddressSettingId, registrationInfo.OKP.Server));
						// Port values outside 0 to 65535 are left out; a server address is sent
						// only when non-empty.
						if(registrationInfo.OKP.Port >=0 && registrationInfo.OKP.Port <= 65535)
						   networkInfo.DeviceParameters.Add(new DeviceParameter(OkpServerPortSettingId, registrationInfo.OKP.Port.ToString()));

						if (networkInfo.DeviceParameters.Any())
						{
							var networkError = string.Empty;
							var networkData = GetJsonApiResult<FiscalRegistrationRequestTemplate>(networkInfo.ToJson(false, false, false, true), ref networkError, null);
						}

					}

					result.Error = getErrorInfo;
					LogWarningOrInfo("Регистрация ККТ", getErrorInfo);
					// This replaces the result built above with data of the last closed document,
					// so FiscalSign, FdNumber and ShiftNumber describe the document the
					// registration produced; the error text is passed in and kept on the new
					// result.
					result = GetLastClosedCheck(getErrorInfo);
					FillDeviceInfo(result);

					return result;
				}

				result.Error = getErrorInfo;
				return result;
         }
         catch (Exception e)
         {
         	Logger.Warn(e, "Ошибка регистрации кассы");
				// RegistrationTypeToString gives the operation word in the grammatical form the
				// message needs, for example registration versus re-registration versus printing.
				return new FiscalRegisterDocumentResult{Error = $@"Ошибка при попытке {RegistrationTypeToString(registrationInfo.Type)} документа: {e.Message}"};
			}
			finally
			{
				if (Settings.ReleaseConnection)
					DisconnectFromDevice();
				if (Monitor.IsEntered(_fnLockObject)) Monitor.Exit(_fnLockObject);
				Logger.Trace(@"Return from Registration");
			}
		}

		/// <summary>
		/// HandleProcessCorruptedStateExceptions lets the catch block below also receive
		/// corrupted-state exceptions such as access violations raised inside the native driver, so
		/// a crashing call turns into error text.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		private bool ProcessErrors(Func<int> driverCommand, ref string getErrorInfo, bool traceLog = false, int[] allowedErrorCodeList = null)
		{
			try
			{
				Logger.Log(traceLog ? LogLevel.Trace : LogLevel.Debug, string.Concat(@"Начало обработки ошибки ", driverCommand.Method.Name));

				if (driverCommand() >= 0)
				{
					Error = string.Empty;
					return true;
				}

				var errorDriverInfo = GetLastDriverError();
				// Allowed codes count as success, but Error keeps the text GetLastDriverError just
				// set, since it is cleared only on a non-negative return.
				if (allowedErrorCodeList != null && allowedErrorCodeList.Any() && allowedErrorCodeList.Contains(errorDriverInfo.Code))
				{
					Logger.Info($"Код {errorDriverInfo.Code} не относится к ошибкам переживаемым драйвером");
					return true;
				}

				if (string.IsNullOrEmpty(getErrorInfo))
					getErrorInfo = string.IsNullOrEmpty(errorDriverInfo.Descripttion) ? string.Empty : $"{driverCommand.Method.Name} {errorDriverInfo.Descripttion}";
				else
					getErrorInfo += (string.IsNullOrEmpty(errorDriverInfo.Descripttion) ? string.Empty : $"{Environment.NewLine}{driverCommand.Method.Name} {errorDriverInfo.Descripttion}");

				return false;
			}
			catch (Exception e)
			{
				Logger.Warn(e,"Возникла ошибка во время цикла обработки ошибки");
				if (string.IsNullOrEmpty(getErrorInfo))
					getErrorInfo = $"{driverCommand.Method.Name} {e.Message}";
				else
					getErrorInfo += $"{Environment.NewLine}{driverCommand.Method.Name} {e.Message}";
				return false;
			}
		}

		/// <summary>
		/// Like ProcessErrors but hands back the raw return code and builds no text; failures are
		/// reported only through Error, which GetLastDriverError sets. An exception counts as
		/// failure with code -1.
		/// </summary>
		private bool HandleErrors(Func<int> driverCommand, out int commandResult, bool traceLog = false)
		{
			try
			{
				Logger.Log(traceLog ? LogLevel.Trace : LogLevel.Debug, string.Concat(@"Выполнение команды драйвера ", driverCommand.Method.Name));

				commandResult = driverCommand();
				if (commandResult < 0)
				{
					GetLastDriverError();
					return false;
				}

				Error = string.Empty;
				return true;
			}
			catch (Exception e)
			{
				Logger.Warn(e, @"Возникла ошибка во время выполнения команды драйвера");
				commandResult = -1;
				return false;
			}
		}

		/// <summary>
		/// Reads the code and description of the driver's last failed call and stores the
		/// description, or a generic internal error text when it is empty, in Error. Codes from
		/// _ignoredErrorCodeList yield an empty ErrorInfo; if reading the error itself throws, code
		/// -1 with the generic text is returned.
		/// </summary>
		private ErrorInfo GetLastDriverError()
		{
			var lastErrorCode = -1;
			var deviceErrorDecription = string.Empty;
			ErrorInfo result;

			try
			{
				lastErrorCode = _fptr.errorCode();
				deviceErrorDecription = _fptr.errorDescription();

				Logger.Warn($@"Код ошибки: {lastErrorCode}. '{deviceErrorDecription}'");

				if (_ignoredErrorCodeList.Contains(lastErrorCode))
				{
					Logger.Info($@"Код ошибки {lastErrorCode} ('{deviceErrorDecription}') не считается ошибкой");
					result = new ErrorInfo();
					return result;
				}

				var msg = string.IsNullOrEmpty(deviceErrorDecription) ? @"Внутренняя ошибка" : deviceErrorDecription;
				Error = msg;
				return new ErrorInfo(lastErrorCode, msg);
			}
			catch (Exception e)
			{
				Logger.Warn(e, @"Ошибка получения описания ошибки драйвера");
				const int code = -1;
				Error = @"Внутренняя ошибка";
				result = new ErrorInfo(code, Error);
				return result;
			}
		}

		private void LogWarningOrInfo(string processInfo, string error)
		{
			Logger.Log(string.IsNullOrEmpty(error) ? LogLevel.Info : LogLevel.Warn, processInfo + @": " + (string.IsNullOrEmpty(error) ? @"успешно" : @"ошибка операции: "+ error));
		}

		/// <summary>
		/// Asks the driver for the state of the current receipt and casts the reported receipt type
		/// to eReceiptType; any exception gives the enum's default value rather than Sell.
		/// </summary>
		private eReceiptType DetermineTypeOfReceipt()
		{
			var getReceiptType = eReceiptType.Sell;
			try
			{
				SetParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_RECEIPT_STATE, @"LIBFPTR_PARAM_DATA_TYPE", @"LIBFPTR_DT_RECEIPT_STATE");
				_fptr.queryData();
				
				getReceiptType = (eReceiptType)_fptr.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE);
				return getReceiptType;
			}
			catch (Exception e)
			{
				Logger.Warn(e, @"При определении типа документа произошла ошибка");
				return default(eReceiptType);
			}
		}

		/// <summary>
		/// Возвращает false, если связь с устройством потеряна
		/// </summary>
		/// <param name="fullStatus"></param>
		private bool IsDeviceAvailable(ref FullStatus fullStatus)
		{
			switch (_fptr.errorCode())
			{
				case Constants.LIBFPTR_ERROR_CONNECTION_DISABLED:
				case Constants.LIBFPTR_ERROR_NO_CONNECTION:
				case Constants.LIBFPTR_ERROR_PORT_BUSY:
				case Constants.LIBFPTR_ERROR_PORT_NOT_AVAILABLE:
					State = eDeviceStatus.Error;
					fullStatus.Error += string.IsNullOrEmpty(fullStatus.Error) ? GetLastDriverError().Descripttion : Environment.NewLine + GetLastDriverError().Descripttion;
					return false;
				default:
					return true;
			}
		}

		/// <summary>
		/// Returns true when the shift is not in the Expired state, without touching it; an expired
		/// shift is closed first and true is returned only if that close succeeds. A null shift
		/// info returns false with whatever error text GetShiftInfo wrote.
		/// </summary>
		private bool ShiftSuccessClosed(string cashierName, string cashierInn, bool print, out string getErrorInfo)
		{
			getErrorInfo = string.Empty;
			var shiftInfo = GetShiftInfo(ref getErrorInfo);
			if (shiftInfo == null)
				return false;

			if (shiftInfo.State != eShiftState.Expired)
				return true;

			var closeShiftResult = CloseShiftInternal(cashierName, cashierInn, print);
			if (closeShiftResult != null && closeShiftResult.Success)
				return true;

			getErrorInfo = @"Ошибка при закрытии смены: " + closeShiftResult?.Error;
			return false;
		}

		#region Read Methods

		private DateTime? GetLastClosedDate()
		{
			var lastDocument = GetLastFdInfo();
			return lastDocument?.DateTime;
		}

		/// <summary>
		/// Возвращает последний чек в ФН
		/// </summary>
		/// <param name="getErrorInfo">Для передачи информации об ошибке</param>
		/// <returns></returns>
		private FiscalRegisterDocumentResult GetLastClosedCheck(string getErrorInfo = null)
		{
			Logger.Debug(@"Строка после GetLastClosedCheck: " + (string.IsNullOrEmpty(getErrorInfo) ? @"" : @" с ошибкой: '"+ getErrorInfo + @"'"));

			try
			{
				// A null from GetLastFdInfo or GetShiftInfo makes the property reads below throw,
				// which the catch turns into an error result.
				var lastFiscalSign = GetLastFdInfo();
				var getShiftInfo = GetShiftInfo(ref getErrorInfo);

				var lastCheck = new FiscalRegisterDocumentResult
				{
					FiscalSign = lastFiscalSign.FiscalSign,
					FdDate = lastFiscalSign.DateTime,
					FdNumber = lastFiscalSign.DocNumber,
					ShiftNumber = getShiftInfo.Number,
					Error = getErrorInfo
				};
				return lastCheck;
			}
			catch (Exception e)
			{
				Logger.Warn(e, "При получении данных о последнем закрытом чеке произошла ошибка");
				return new FiscalRegisterDocumentResult
				       {
				       	Error = $"Ошибка при попытке получить данные о последнем чеке: {e.Message}"
				       };
			}
		}

		/// <summary>
		/// Looks for the receipt printed for a command id: first in the cache, then by walking
		/// fiscal documents backwards from the last one. Each step, cached or read, uses one of 10
		/// attempts, so with last document 105 the walk covers numbers 105 down to 96, and it stops
		/// early at document 1. Every document read is converted, given device info and added to
		/// the cache, so later searches skip it. Returns null when nothing matches or anything
		/// throws.
		/// </summary>
		private SaleResult FindReceiptByCommandId(Guid commandId)
		{
			Logger.Debug($"Поиск чека по идентификатору команды {commandId}");
			try
			{
				var receipt = _particularFnReceiptsCache.Receipts.FirstOrDefault(r => r.CommandId == commandId);
				if (receipt != null)
					return receipt;

				var getErrorInfo = string.Empty;
				var lastDocument = GetLastFdInfo();
				if (lastDocument == null)
				{
					Logger.Warn(@"Не удалось получить информацию о последнем документе в ФН");
					return null;
				}

				var documentNumber = lastDocument.DocNumber;
				var attemptsLeft = 10;
				while (attemptsLeft > 0 && documentNumber > 0)
				{
					Logger.Debug($"Проверка документа {documentNumber}, осталось попыток: {attemptsLeft}");
					// A document already in the cache was checked by the lookup above and cannot
					// match, so it is skipped without a driver read but still costs an attempt.
					receipt = _particularFnReceiptsCache.Receipts.FirstOrDefault(r => r.FdNumber.HasValue && r.FdNumber.Value == documentNumber);
					if (receipt != null)
					{
						attemptsLeft -= 1;
						documentNumber -= 1;
						continue;
					}

					SetParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 1, @"LIBFPTR_PARAM_FN_DATA_TYPE", @"1");
					SetParam(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, documentNumber, @"LIBFPTR_PARAM_DOCUMENT_NUMBER");
					// The number is written into the JSON text before the counters are
					// decremented, so the request asks for the current document.
					var requestJson = @"{""type"": ""getFnDocument"", " + string.Format(@"""fiscalDocumentNumber"": {0}", documentNumber) + @"}";
					attemptsLeft -= 1;
					documentNumber -= 1;
					var documentResponse = GetJsonApiResult<FiscalRegistrationDocument>(requestJson, ref getErrorInfo, null);

					if (documentResponse?.DocumentTLV == null || !string.IsNullOrEmpty(getErrorInfo))
					{
						Logger.Warn($"Не удалось получить документ {documentNumber}: {getErrorInfo}");
						continue;
					}

					var saleResult = documentResponse.DocumentTLV.ToSaleResult();
					FillDeviceInfo(saleResult);
					_particularFnReceiptsCache.AddDoc(saleResult, false);
					if (saleResult.CommandId == commandId)
					{
						Logger.Debug($"Найден чек по идентификатору команды {commandId}: {saleResult}");
						return saleResult;
					}
				}

				Logger.Warn($"Чек по идентификатору команды {commandId} не найден");
				return null;
			}
			catch (Exception e)
			{
				Logger.Warn(e, $"Ошибка поиска чека по идентификатору команды {commandId}");
				return null;
			}
		}

		#endregion

		/// <summary>
		/// Subtracts each payment kind separately in place, treating missing amounts as zero and
		/// clamping at zero; for example card 100 minus card 150 leaves card 0 rather than -50, and
		/// other kinds are not reduced to cover the difference.
		/// </summary>
		private void SubtractTotals(SellTotal total, SellTotal subtrahend)
		{
			total.CardAmount = Math.Max(decimal.Zero, total.CardAmount.GetValueOrDefault() - subtrahend.CardAmount.GetValueOrDefault());
			total.OtherAmount = Math.Max(decimal.Zero, total.OtherAmount.GetValueOrDefault() - subtrahend.OtherAmount.GetValueOrDefault());
			total.CreditAmount = Math.Max(decimal.Zero, total.CreditAmount.GetValueOrDefault() - subtrahend.CreditAmount.GetValueOrDefault());
			total.PrepaidAmount = Math.Max(decimal.Zero, total.PrepaidAmount.GetValueOrDefault() - subtrahend.PrepaidAmount.GetValueOrDefault());
			total.CashAmount = Math.Max(decimal.Zero, total.CashAmount.GetValueOrDefault() - subtrahend.CashAmount.GetValueOrDefault());
		}

		/// <summary>
		/// Passes the sum for each of the six tax types to RegisterTaxSum in a fixed order, using
		/// the enum value as the driver tax code.
		/// </summary>
		private void RegisterTaxSums(RegisterCheckInfo checkInfo)
		{
			var taxSum = checkInfo.GetTaxSum(eTaxType.Vat0);
			RegisterTaxSum(taxSum, (int)eTaxType.Vat0);
			taxSum = checkInfo.GetTaxSum(eTaxType.Vat20);
			RegisterTaxSum(taxSum, (int)eTaxType.Vat20);
			taxSum = checkInfo.GetTaxSum(eTaxType.Vat10);
			RegisterTaxSum(taxSum, (int)eTaxType.Vat10);
			taxSum = checkInfo.GetTaxSum(eTaxType.Vat110);
			RegisterTaxSum(taxSum, (int)eTaxType.Vat110);
			taxSum = checkInfo.GetTaxSum(eTaxType.Vat120);
			RegisterTaxSum(taxSum, (int)eTaxType.Vat120);
			taxSum = checkInfo.GetTaxSum(eTaxType.NoVat);
			RegisterTaxSum(taxSum, (int)eTaxType.NoVat);
		}

		/// <summary>
		/// The SetParam overloads log the parameter, using the optional readable names in place of
		/// raw numbers, and then set it on the driver for the next command.
		/// </summary>
		private void SetParam(int code, int value, string codeDescrition = null, string valueDescription = null)
		{
			Logger.Debug(nameof(SetParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {(string.IsNullOrEmpty(valueDescription) ? value.ToString() : valueDescription)})");
			_fptr.setParam(code, value);
		}

		private void SetParam(int code, bool value, string codeDescrition = null)
		{
			Logger.Debug(nameof(SetParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {value})");
			_fptr.setParam(code, value);
		}

		private void SetParam(int code, double value, string codeDescrition = null)
		{
			Logger.Debug(nameof(SetParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {value})");
			_fptr.setParam(code, value);
		}

		private void SetParam(int code, uint value, string codeDescrition = null, string valueDescription = null)
		{
			Logger.Debug(nameof(SetParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {(string.IsNullOrEmpty(valueDescription) ? value.ToString() : valueDescription)})");
			_fptr.setParam(code, value);
		}

		/// <summary>
		/// Null or empty strings are not sent at all, so the driver keeps no value for that
		/// parameter.
		/// </summary>
		private void SetParam(int code, string value, string codeDescrition = null)
		{
			if (string.IsNullOrEmpty(value))
				return;

			Logger.Debug(nameof(SetParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {value})");
			_fptr.setParam(code, value);
		}

		private void SetParam(int code, DateTime value, string codeDescrition = null)
		{
			Logger.Debug(nameof(SetParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {value})");
			_fptr.setParam(code, value);
		}

		/// <summary>
		/// The driver takes doubles, so decimal amounts are converted and may lose digits beyond
		/// double precision.
		/// </summary>
		private void SetParam(int code, decimal value, string codeDescrition = null)
		{
			Logger.Debug(nameof(SetParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {value})");
			_fptr.setParam(code, (double)value);
		}

		/// <summary>
		/// A null or empty byte array is skipped, unlike SetNonPrintableParam, which always passes
		/// its value on.
		/// </summary>
		private void SetParam(int code, byte[] value, string codeDescrition = null)
		{
			if (value == null || !(value.Any()))
				return;

			Logger.Debug(nameof(SetParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {BitConverter.ToString(value)})");
			_fptr.setParam(code, value);
		}

		private void SetNonPrintableParam(int code, byte[] value, string codeDescrition = null)
		{
			Logger.Debug(nameof(SetNonPrintableParam) + $"({(string.IsNullOrEmpty(codeDescrition) ? code.ToString() : codeDescrition)}, {(value == null || !(value.Any()) ? @"пустое значение" : BitConverter.ToString(value))})");
			_fptr.setNonPrintableParam(code, value);
		}

		private string RegistrationTypeToString(RegistrationType type)
		{
			if (type == RegistrationType.Registration)
				return "регистрации";
			if (type == RegistrationType.ReRegistration)
				return "перерегистрации";
			return "печати";
		}

		/// <summary>
		/// Loads the registration error rules on first use and keeps them in
		/// _registrationErrorResult.
		/// </summary>
		private BaseFiscalRegisterResult GetRegistrationErrorResult()
		{
			if (_registrationErrorResult == null)
				LoadRegistrationErrorResult();

			return _registrationErrorResult;
		}

		/// <summary>
		/// Succeeds only when the driver was found and the driver object exists. If the driver is
		/// missing, Error is set to the fixed text first; if the object is null, the existing Error
		/// text is returned as is.
		/// </summary>
		private bool CheckDriver(out string getInfo)
		{
			if (_driverNotFound)
				Error = DriverNotFoundErrorText;
			else if (_fptr != null)
			{
				getInfo = string.Empty;
				return true;
			}

			getInfo = Error;
			return false;
		}

		/// <summary>
		/// In ReleaseConnection mode the connection is opened here at the start of every operation,
		/// matching the disconnect in each finally block. Returns true and fills result.Error when
		/// opening or the driver check fails.
		/// </summary>
		private bool HasConnectionError(BaseDeviceResult result)
		{
			string getInfo;
			if (Settings.ReleaseConnection && !OpenConnection(out getInfo))
			{
				result.Error = getInfo;
				return true;
			}

			if (CheckDriver(out getInfo))
				return false;

			result.Error = getInfo;
			return true;
		}

		/// <summary>
		/// Ends the process with exit code 1; Ping and TryProcessAccess use it when the device
		/// stays unreachable or locked past _lockTimeout.
		/// </summary>
		private void ExitApplication()
		{
			Logger.Info(@"Нет доступа к фискальному регистратору, приложение будет завершено");
			Environment.Exit(1);
		}

		/// <summary>
		/// Destroys the driver object and clears the field, so the next Ping or connection check
		/// builds a new one. With waitForAccess, as in Dispose, it first takes the operation lock
		/// and waits 500 ms so a running operation is not cut off; errors during teardown are only
		/// logged.
		/// </summary>
		private void DisconnectFromDevice(bool waitForAccess = false)
		{
			Logger.Debug(@"Производится закрытие COM-порта");
			try
			{
				if (waitForAccess)
				{
					TryProcessAccess("Закрытие COM-порта");
					Thread.Sleep(500);
				}

				_fptr?.destroy();
				_fptr = null;
			}
			catch (Exception e)
			{
				Logger.Warn(e, @"Ошибка отключения от ККТ");
			}
			Logger.Debug(@"Результат отключения");
		}

		/// <summary>
		/// The receipt cache is released before the base class, and the device is disconnected
		/// last, after waiting for any running operation.
		/// </summary>
		public override void Dispose()
		{
			if (IsDisposed)
				return;

			_particularFnReceiptsCache?.Dispose();
			
			base.Dispose();

			DisconnectFromDevice(true);
		}

		/// <summary>
		/// Enters the operation lock, waiting up to _lockTimeout; if it cannot get it the
		/// application is ended. The lock stays held after return and must be released by the
		/// caller's finally block through Monitor.Exit.
		/// </summary>
		private void TryProcessAccess(string processName)
		{
			Logger.Debug($@"Попытка обработать {processName}");
			try
			{
				if (!Monitor.TryEnter(_fnLockObject, _lockTimeout))
				{
					Logger.Warn(processName + @" выполняется с ошибкой или в данный момент уже выполняется операция. Производится операция сброса драйвера.");
					ExitApplication();
				}
			}
			catch (Exception e)
			{
				Logger.Warn(e, @"Во время обработки возникла ошибка: " + processName);
			}
			Logger.Debug($@"Окончание обработки {processName}");
		}
		#endregion
	}
}
