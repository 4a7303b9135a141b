/*
 * Runs service operations on a fiscal register through the DrvFRLib driver: reading the fiscal
 * storage life state, registration and reregistration, pre-registration checks, resetting settings
 * and setting the clock. Each public method first calls TryConnect outside the lock and then does
 * all driver work under lockObject. When Settings.ReleaseConnection is set, it reconnects with
 * TryConnect2 inside the lock and disconnects in finally. Driver calls go through
 * InvokeDeviceFunction, which adds its error text to a shared message string. Exceptions are
 * logged and turned into a result with Error set, not rethrown. Registration writes requisites
 * into device table cells, then starts, fills and builds the registration report.
 */
using System;

using Melmebex.Core.Models;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Enums.Devices;
using NLog;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Fiscalization;
using DrvFRLib;
using System.IO.Ports;
using Newtonsoft.Json;

#pragma warning disable 1591,0169,0168,IDE1006
namespace Melmebex.FiscalRegister.ShtrihM
{
	public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
	{
		#region Public methods

		#region Общие свойства

		#region Specific functions

		/// <summary>
		/// Запрос состояния ККТ
		/// </summary>
		public DeviceResult<eFiscalStatus?> GetFnState()
		{
			// Value stays null unless the status query succeeds, so callers must read Error before
			// Value.
			var result = new DeviceResult<eFiscalStatus?>();
			string error;
			if (!TryConnect(out error))
			{
				result.Error = error;
				return result;
			}
			// Синхронизируем операции в бибилиотеки
			lock (lockObject)
			{
				try
				{
					logger.Debug(Properties.Resources._GetFnState);

					// With ReleaseConnection each call opens its own session here and closes it in
					// finally; the finally also runs after this early return, when reconnecting
					// has failed.
					if (Settings.ReleaseConnection)
					{
						if (!TryConnect2(out error))
						{
							result.Error = error;
							return result;
						}
					}
					error = string.Empty;
					// FNLifeState is read only after FNGetStatus reports success; on failure Error
					// carries the driver text and Value stays null.
					if (InvokeDeviceFunction(driver.FNGetStatus, ref error))
						result.Value = (eFiscalStatus)driver.FNLifeState;
					result.Error = error;
					LogDeviceMessage(Properties.Resources._GetFnState, error);
					return result;
				}
				catch (Exception exception)
				{
					logger.Warn(exception, Melmebex.Core.Resources.Properties.Logs.TracingErrorWhileClosingDocument);
					result.Error = Melmebex.Core.Resources.Properties.Resources.OperationFrError + exception.Message;
					return result;
				}
				finally
				{
					if (Settings.ReleaseConnection)
						DisconnectDriver();
				}
			}
		}
		#endregion
		#region Manufacturer functions
		/// <summary>
		/// Регистрация ККТ в ФНС.
		/// </summary>
		public FiscalRegisterDocumentResult Registration(FiscalizationForm registrationInfo)
		{
			string error;
			if (!TryConnect(out error))
				return new FiscalRegisterDocumentResult() { Error = error };
			lock (lockObject)
			{
				try
				{
					logger.Debug(Properties.Resources._Registration + registrationInfo.ToJson(false, false, false, true));
					var message = string.Empty;
					if (Settings.ReleaseConnection)
						if (!TryConnect2(out error))
							return new FiscalRegisterDocumentResult() { Error = error };
					// message is still empty here, so Error starts empty; from now on message
					// collects text from every device write that follows.
					FiscalRegisterDocumentResult result = new FiscalRegisterDocumentResult() { Error = message };
					BaseFiscalRegisterResult currentFn = GetLastResult();
					// The current state from GetLastResult is checked against the form, and a
					// rejection returns before any shift is closed or any field is written.
					if (!Helpers.CheckRegistrationInfo(registrationInfo, currentFn, out message))
					{
						result.Error = message;
						return result;
					}
					CloseShift2(registrationInfo.Cashier.Name, registrationInfo.Cashier.Vatin, registrationInfo.Print);
					// WriteDefaultField runs only when Print is false.
					if (!registrationInfo.Print) WriteDefaultField(ref message);
					#region Предварительная обработка данных

					// The arguments are table, row and field. Table 20 row 1 takes the
					// registration requisites and table 26 the server addresses and ports.
					// Individual write failures are not checked here: their text builds up in
					// message, and a single check after the block stops before the report is
					// started.
					WriteFieldValue(20, 1, 27, registrationInfo.Parameters.CompanyName, ref message);
					WriteFieldValue(20, 1, 4, registrationInfo.Cashier.Name, ref message);
					//место осуществления расчетов
					WriteFieldValue(20, 1, 21, registrationInfo.Parameters.InstallAddress, ref message);
					// Название ОФД
					if (registrationInfo.OFD != null)
					{
						WriteFieldValue(20, 1, 9, registrationInfo.OFD.Name, ref message);
						WriteFieldValue(20, 1, 22, registrationInfo.OFD.Server, ref message);
						WriteFieldValue(20, 1, 23, registrationInfo.OFD.Inn, ref message);
					}
					// Адрес сайта ФНС
					WriteFieldValue(20, 1, 47, registrationInfo.Parameters.FnsUrl, ref message);
					// Номер точки продажи
					WriteFieldValue(20, 1, 24, registrationInfo.Parameters.InstallPlace, ref message);
					// Адрес отправителя чеков по e-mail
					WriteFieldValue(20, 1, 25, registrationInfo.Parameters.EmailSender, ref message);
					// The agent field is written only when Agents has a value, as its integer
					// value in decimal.
					if (registrationInfo.Parameters.Agents != null)
						WriteFieldValue(20, 1, 5, ((int)registrationInfo.Parameters.Agents.Value).ToString(), ref message);
					// The activity flags from the parameters become an integer mask, which is
					// written as a decimal string.
					WriteFieldValue(20, 1, 30, ((int)FiscalExtensions.ToActivityFlags(registrationInfo.Parameters)).ToString(), ref message);
					WriteFieldValue(20, 1, 48, registrationInfo.Cashier.Vatin, ref message);
					if (registrationInfo.OFD != null)
					{
						// OFD server and port are also written to table 26 (fields 1 and 2),
						// beside the OFD name, server and INN written to table 20 above.
						WriteFieldValue(26, 1, 1, registrationInfo.OFD.Server, ref message);
						WriteFieldValue(26, 1, 2, registrationInfo.OFD.Port.ToString(), ref message);
					}
					if (registrationInfo.ISM != null)
					{
						WriteFieldValue(26, 1, 11, registrationInfo.ISM.Server, ref message);
						WriteFieldValue(26, 1, 18, registrationInfo.ISM.Port.ToString(), ref message);
					}
					// For OKP the server goes to field 21 and the port to field 9 of table 26.
					if (registrationInfo.OKP != null)
					{
						WriteFieldValue(26, 1, 21, registrationInfo.OKP.Server, ref message);
						WriteFieldValue(26, 1, 9, registrationInfo.OKP.Port.ToString(), ref message);
					}
					// Версия ФФД
					WriteFieldValue(49, 1, 1, registrationInfo.Parameters.MachineNumber, ref message);
					// ffd1_05 maps to 3, ffd1_2 to 8, and any other version to 2; e.g. ffd1_2
					// writes "8" to cell (13,1,13), the cell PreRegistrationChecks reads back.
					var ffdV = registrationInfo.Parameters.FfdVersionEnum == eFfdVersion.ffd1_05 ? 3 : (registrationInfo.Parameters.FfdVersionEnum == eFfdVersion.ffd1_2 ? 8 : 2);
					WriteFieldValue(13, 1, 13, ffdV.ToString(), ref message);

					#endregion

					// Ошибка печати, прерываем документ
					if (!string.IsNullOrEmpty(message))
					{
						// Nothing has been begun on the device yet, so no document needs
						// cancelling here.
						result.Error = message;
						return result;
					}

					//регистрация просиходит или перерегистрация
					switch (registrationInfo.Type)
					{
						// ReportTypeInt takes the integer value of the chosen type; a type not
						// listed leaves the driver property as it was.
						case RegistrationType.Registration:
							{
								driver.ReportTypeInt = (int)RegistrationType.Registration;
							}
							break;
						case RegistrationType.Reregistration:
							{
								driver.ReportTypeInt = (int)RegistrationType.Reregistration;
							}
							break;
						case RegistrationType.ChangingFfd:
							{
								driver.ReportTypeInt = (int)RegistrationType.ChangingFfd;
							}
							break;
					}
					// If the report cannot be begun, the error is prefixed with ErrorFnOperation
					// and returned; no cancel is sent.
					if (!InvokeDeviceFunction(driver.FNBeginRegistrationReport, ref message))
					{
						result.Error = Melmebex.Core.Resources.Properties.Resources.ErrorFnOperation + message;
						return result;

					}
					//имя кассира
					SendCustomerContacts(registrationInfo.Cashier.Name, registrationInfo.Cashier.Vatin, ref message);
					//причина перерегистрации

					if (registrationInfo.Reason != null && registrationInfo.Reason.Length > 0)
					{
						// The reasons are combined into one bit mask for field 50. If the write
						// fails, the open document is cancelled and message holds both error
						// texts.
						if (!WriteFieldValue(20, 1, 50,
				FiscalExtensions.CombineBits(registrationInfo.Reason).ToString(), ref message))
						{
							InvokeDeviceFunction(driver.FNCancelDocument, ref message);
							result.Error = message;
							return result;
						}
					}
					// These driver properties are set only after the report has begun and before
					// it is built.
					driver.INN = registrationInfo.Parameters.CompanyInn;
					driver.KKTRegistrationNumber = registrationInfo.Device.RegistrationNumber;
					driver.TaxType = (int)FiscalExtensions.ToTaxationMask(registrationInfo.Parameters.TaxationTypes);
					driver.WorkMode = (int)FiscalExtensions.ToRegistrationFlags(registrationInfo.Parameters);
					// добавлен код причины перерегистрации и смены ФФД
					if (registrationInfo.Ffd1_05Reason != null)
					{
						// A reason code is set only when Ffd1_05Reason is present; otherwise
						// RegistrationReasonCode keeps its previous value.
						driver.RegistrationReasonCode = (int)FiscalExtensions.ToReasonCode(registrationInfo.Ffd1_05Reason);
					}
					// The outcome of WaitForPrinting is ignored; only its text can land in
					// message.
					InvokeDeviceFunction(driver.WaitForPrinting, ref message, false);
					var opResult = true;
					// The choice of report depends on Reason, not on Type. For example, a form
					// with Type Reregistration and an empty Reason builds a registration report,
					// with ReportTypeInt set to Reregistration.
					if (registrationInfo.Reason != null && registrationInfo.Reason.Length > 0)
					{
						opResult = InvokeDeviceFunction(driver.FNBuildReregistrationReport, ref message);
					}
					else
					{
						opResult = InvokeDeviceFunction(driver.FNBuildRegistrationReport, ref message);
					}
					// A failed build cancels the open document; message keeps the build error plus
					// any cancel text.
					if (!opResult)
					{
						InvokeDeviceFunction(driver.FNCancelDocument, ref message);
					}
					result.Error = message;
					// Получение состояния регистрации
					result = GetLastDocumentResult(message);
					// The returned result is rebuilt from the last device document with the
					// collected message, then updated through UpdateResult.
					UpdateResult(result, false);
					LogDeviceMessage(Properties.Resources._Registration + Properties.Resources.EndOperationLog, message);
					return result;
				}
				catch (Exception exception)
				{
					logger.Warn(exception, Melmebex.Core.Resources.Properties.Logs.TracingErrorWhileClosingDocument);
					// The error text is RegistrationFrError with %type% replaced by the
					// registration type name, followed by the exception text.
					return new FiscalRegisterDocumentResult() { Error = Melmebex.Core.Resources.Properties.Resources.RegistrationFrError.Replace("%type%", GetRegistrationTypeName(registrationInfo.Type)) + exception.Message };
				}
				finally
				{
					if (Settings.ReleaseConnection)
						DisconnectDriver();
				}
			}
		}
		/// <summary>
		/// Проводит предварительный проверки и выводит данные необходимые для установки рег. порядка.
		/// </summary>
		public BaseDeviceResult PreRegistrationChecks(FiscalizationForm registrationInfo)
		{
			string error;
			if (!TryConnect(out error))
				return new BaseFiscalRegisterResult() { Error = error };
			lock (lockObject)
			{
				try
				{
					logger.Debug(Properties.Resources._PreRegistrationChecks);
					if (Settings.ReleaseConnection)
						if (!TryConnect2(out error))
							return new BaseFiscalRegisterResult() { Error = error };
					int deviceFfdVersion = 0;
					BaseFiscalRegisterResult result = new BaseFiscalRegisterResult();
					// Reads back the FFD version cell (13,1,13) that Registration writes, and
					// turns it into a version name through GetFfdVersionName.
					deviceFfdVersion = ReadFnValue(13, 1, 13);
					result.FfdVersion = GetFfdVersionName(deviceFfdVersion);
					// Only reregistration is checked; other types return a result carrying just
					// the device FFD version and no error.
					if (registrationInfo.Type == RegistrationType.Reregistration)
					{
						// A mismatch means the device is at Ffd110 while the form asks for less
						// than ffd1_05, or the device is below Ffd110 while the form asks for
						// ffd1_05; the error then names the requested version.
						if (result.FfdVersionValue == eFfdMode.Ffd110 && registrationInfo.Parameters.FfdVersionEnum < eFfdVersion.ffd1_05 ||
						   result.FfdVersionValue < eFfdMode.Ffd110 && registrationInfo.Parameters.FfdVersionEnum == eFfdVersion.ffd1_05)
							result.Error = "Версия перерегистрируемого ФН - " + registrationInfo.Parameters.FfdVersion;
						else
						{
							// If the versions agree, the text in Error is advice, and
							// ForcedSuccess marks the result as successful in spite of it.
							result.Error = "* Для выполнения перерегистрации необходимо одновременно внести следующие реквизиты ККТ: систему налогообложения, режим работы ККТ и регистрационный номер ККТ.";
							result.ForcedSuccess = true;
						}
					}
					return result;
				}
				catch (Exception exception)
				{
					logger.Warn(exception, Melmebex.Core.Resources.Properties.Logs.TracingErrorWhileClosingDocument);
					return new BaseFiscalRegisterResult() { Error = Melmebex.Core.Resources.Properties.Resources.PreregistrationCheck + exception.Message };
				}
				finally
				{
					if (Settings.ReleaseConnection)
						DisconnectDriver();
				}
			}
		}
		/// <summary>
		/// Инициализация таблиц настройки ККТ с "0"
		/// </summary>
		public BaseDeviceResult ResetSettings()
		{
			string error;
			var result = new BaseDeviceResult();
			if (!TryConnect(out error))
			{
				result.Error = error;
				return result;
			}
			// Синхронизируем операции в бибилиотеки
			lock (lockObject)
			{
				try
				{
					logger.Debug(Properties.Resources._ResetSettings);
					if (Settings.ReleaseConnection)
					{
						if (!TryConnect2(out error))
						{
							result.Error = error;
							return result;
						}
					}
					error = string.Empty;
					// The success flag from InvokeDeviceFunction is ignored; the outcome shows
					// only through the error text.
					InvokeDeviceFunction(driver.ResetSettings, ref error);
					result.Error = error;
					LogDeviceMessage(Properties.Resources._ResetSettings, error);
					return result;
				}
				catch (Exception exception)
				{
					logger.Warn(exception, Melmebex.Core.Resources.Properties.Logs.TracingErrorWhileClosingDocument);
					result.Error = Melmebex.Core.Resources.Properties.Resources.OperationFrError + exception.Message;
					return result;
				}
				finally
				{
					if (Settings.ReleaseConnection)
						DisconnectDriver();
				}
			}
		}
		/// <summary>
		/// Установка даты и времени.
		/// </summary>
		public BaseFiscalRegisterResult SetDateTime(DateTime dateTime)
		{
			string error;
			BaseFiscalRegisterResult result = new BaseFiscalRegisterResult();
			if (!TryConnect(out error))
				return new BaseFiscalRegisterResult() { Error = error };
			// Синхронизируем операции в бибилиотеки
			lock (lockObject)
			{
				try
				{
					logger.Debug(string.Format(Properties.Resources._SetDateTime, dateTime));

					if (Settings.ReleaseConnection)
					{
						if (!TryConnect2(out error))
						{
							result = new BaseFiscalRegisterResult() { Error = error };
							return result;
						}
					}
					var message = string.Empty;
					// SetDateAndTime reports through its out message, which becomes the result's
					// Error before UpdateResult runs.
					SetDateAndTime(dateTime, out message);
					result = new BaseFiscalRegisterResult() { Error = message };
					UpdateResult(result, false);
					LogDeviceMessage(Melmebex.Core.Resources.Properties.Resources.FrOperationProtocol + Melmebex.Core.Resources.Properties.Logs.WaitForPrinting, message);
					return result;
				}
				catch (Exception exception)
				{
					logger.Warn(exception, Melmebex.Core.Resources.Properties.Logs.TracingErrorWhileClosingDocument);
					result = new BaseFiscalRegisterResult() { Error = Melmebex.Core.Resources.Properties.Resources.SetDateTimeError + exception.Message };
					return result;
				}
				finally
				{
					if (Settings.ReleaseConnection)
						DisconnectDriver();
				}
			}
		}
		#endregion
		#endregion
		#endregion
	}
}
