/*
 * Drives a fiscal register over a shared connection to validate marking codes, open the cash
 * drawer, set the clock, check firmware before registration and run fiscal registration. Each
 * public method holds syncLock for its whole device exchange. When Settings.ReleaseConnection is
 * set, it connects through TryConnect first and calls connection.CanRead in finally. Failures come
 * back in the result's Error field rather than as exceptions: caught exceptions are logged as
 * warnings and turned into such an error.
 */
using System;
using System.Collections.Generic;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using CoreHelpers = Melmebex.Core.Helpers;

namespace Melmebex.FiscalRegister.VikiPrint
{
	public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
	{
		/// <summary>
		/// Sends each code to the device one at a time and stops at the first failure; codes
		/// validated before that failure stay in the returned dictionary alongside the error.
		/// </summary>
		public MarkValidationResult ValidateMarkingCodes(List<string> markingCodes)
		{
			string code = null;
			string error = null;
			eMarkingCodeOnlineValidationResult validationResult;

			// This sits outside the lock and try, so a null list makes string.Join throw
			// ArgumentNullException straight to the caller.
			logger.Debug("ValidateMarkingCodes=" + string.Join(",", markingCodes));

			lock (syncLock)
			{
				try
				{
					if (Settings.ReleaseConnection)
					{
						if (!TryConnect(out error))
						{
							return new MarkValidationResult()
							{
								Error = error,
							};
						}
					}

					// ValidateMarkingCode signals failure only by leaving a non-empty string in
					// the ref argument, so it must start empty; TryConnect may have written to it.
					error = String.Empty;
					var result = new MarkValidationResult()
					{
						Error = error
					};

					foreach (var markingCode in markingCodes)
					{
						code = ByteConversionExtensions.EscapeString(markingCode);
						validationResult = ValidateMarkingCode(code, ref error);

						if (string.IsNullOrEmpty(error))
						{
							// The key is the caller's raw code, not the escaped form that went to
							// the device, so callers can look results up by what they passed in.
							result.ValidationResultDictionary.Add(markingCode, validationResult);
						}
						else
						{
							result.Error = error;
							// Remaining codes are skipped and get no entry.
							break;
						}
					}

					// FillResult runs even when Error was set by a failing code.
					FillResult(result, false);

					return result;
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Exception while TryValidateMarkingCode");
					return new MarkValidationResult()
					{
						Error = "Exception while TryValidateMarkingCode " + ex.Message
					};
				}
				finally
				{
					// A finally block also runs on the early returns inside try, including when
					// TryConnect failed, so it is guarded by the null check only.
					if (Settings.ReleaseConnection && connection != null)
						connection.CanRead();
				}
			}
		}

		/// <summary>
		/// Sends a single OpenBox command and reports the device's error text, if any, through
		/// ValidateResult.
		/// </summary>
		public BaseFiscalRegisterResult OpenCashDrawer()
		{
			BaseFiscalRegisterResult result = null;
			lock (syncLock)
			{
				try
				{
					logger.Debug("OpenCashDrawer");

					if (Settings.ReleaseConnection)
					{
						if (!TryConnect(out string error))
						{
							return new BaseFiscalRegisterResult() { Error = error };
						}
					}

					// ValidateResult fills this through ref when the response is rejected; it
					// stays empty on success.
					string errorString = string.Empty;

					FiscalMessage response = connection.Process(new PrintCommand(eCommandType.OpenBox, new byte[2] { 0, 1 }), false, false, Constants.ach(6));
					if (!ValidateResult(response, ref errorString))
					{
						return new BaseFiscalRegisterResult() { Error = errorString };
					}

					logger.Info(string.Format("Сhange on {0} done", response));

					BaseFiscalRegisterResult baseResult = new BaseFiscalRegisterResult() { Error = errorString };
					FillResult(baseResult, false);
					result = baseResult;
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Exception while OpenCashDrawer");
					result = new BaseFiscalRegisterResult() { Error = "OpenCashDrawer Exception: " + ex.Message };
				}
				finally
				{
					if (Settings.ReleaseConnection && connection != null)
						connection.CanRead();
				}
			}
			return result;
		}

		public BaseFiscalRegisterResult SetDateTime(DateTime dateTime)
		{
			// The result is assigned in try or catch and returned after the lock is released.
			BaseFiscalRegisterResult baseResult = null;
			BaseFiscalRegisterResult result = null;
			lock (syncLock)
			{
				try
				{
					logger.Debug(string.Format("SetDateTime {0}", dateTime));

					if (Settings.ReleaseConnection)
					{
						if (!TryConnect(out string error))
						{
							return new BaseFiscalRegisterResult() { Error = error };
						}
					}

					string errorString = string.Empty;

					// The bool that TrySetDateTime returns is not checked; whether the call failed
					// shows only in the error text placed in the result.
					TrySetDateTime(dateTime, out errorString);

					baseResult = new BaseFiscalRegisterResult() { Error = errorString };
					FillResult(baseResult, false);
					result = baseResult;
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Exception while SetDateTime");
					result = new BaseFiscalRegisterResult() { Error = "SetDateTime Exception: " + ex.Message };
				}
				finally
				{
					if (Settings.ReleaseConnection && connection != null)
						connection.CanRead();
				}
			}
			return result;
		}

		/// <summary>
		/// Returns an empty result for FFD versions below the threshold. Otherwise it checks the
		/// firmware version, which it reads from the device only if lastResult has not cached it.
		/// </summary>
		public BaseDeviceResult PreRegistrationChecks(FiscalizationForm registrationInfo)
		{
			lock (syncLock)
			{
				try
				{
					logger.Debug("PreRegistrationChecks");

					if (Settings.ReleaseConnection)
					{
						if (!TryConnect(out string error))
						{
							return new BaseDeviceResult() { Error = error };
						}
					}

					var baseResult = new BaseDeviceResult();

					if ((int)registrationInfo.Parameters.FfdVersionEnum < Constants.ach(5))
					{
						return baseResult;
					}

					// Model name and firmware version are queried only when not already cached,
					// and are cached only from successful replies, so a failed query is retried on
					// the next call.
					if (string.IsNullOrEmpty(lastResult.ModelName))
					{
						ReplyData modelInfo = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.ModelName, null), false, false, Constants.ach(6)));
						if (modelInfo.Packet.IsSuccess) { lastResult.ModelName = modelInfo.Message; }
					}

					if (string.IsNullOrEmpty(lastResult.FirmwareVersion))
					{
						ReplyData versionInfo = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.FirmwareVersion, null), false, false, Constants.ach(6)));
						if (versionInfo.Packet.IsSuccess) { lastResult.FirmwareVersion = versionInfo.Message; }
					}

					try
					{
						// Any parse or lookup failure here, including a null or non-numeric
						// firmware string or a null model name, goes to the inner catch and leaves
						// Error unset. Example: against a bound of 3.0.1, firmware "3.0" has an
						// undefined build part and compares lower, so Error is set.
						Version version = new Version(lastResult.FirmwareVersion);
						// Models whose name begins with this prefix are held to
						// minSupportedVersion; every other model is compared with
						// maxSupportedVersion.
						if (lastResult.ModelName.StartsWith("Random", StringComparison.OrdinalIgnoreCase))
						{
							if (minSupportedVersion > version)
							{
								baseResult.Error = "Устарела версия прошивки";
							}
						}
						else
						{
							if (maxSupportedVersion > version)
							{
								baseResult.Error = "Устарела версия прошивки";
							}
						}
					}
					catch (Exception e)
					{
						logger.Warn(e, "Version is not parsed " + lastResult.FirmwareVersion + "to " + typeof(Version).FullName);
					}

					return baseResult;
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Exception while PreRegistrationChecks");
					return new BaseFiscalRegisterResult() { Error = "PreRegistrationChecks Exception: " + ex.Message };
				}
				finally
				{
					if (Settings.ReleaseConnection && connection != null)
						connection.CanRead();
				}
			}
		}

		/// <summary>
		/// Steps run in this order: connect, take a status snapshot, reject bad input, optionally
		/// suppress printing, send the fiscalization command, then push OFD, ISM and OKP server
		/// settings, and finally read the fiscal document for date and shift.
		/// </summary>
		public FiscalRegisterDocumentResult Registration(FiscalizationForm registrationInfo)
		{
			lock (syncLock)
			{
				try
				{
					logger.Debug("Registration " + CoreHelpers.Extensions.ToJson(registrationInfo, false, false, false, true));

					if (Settings.ReleaseConnection)
					{
						if (!TryConnect(out string error))
						{
							return new FiscalRegisterDocumentResult() { Error = error };
						}
					}

					string errorString = string.Empty;
					var fiscalRegisterDocument = new FiscalRegisterDocumentResult();
					// This status snapshot is what CheckRegistrationInfo checks the form against.
					BaseFiscalRegisterResult fiscalRegisterStatus = GetResult();

					if (registrationInfo.Parameters.MachineInstallation)
					{
						fiscalRegisterDocument.Error = "Не заполнены обязательные параметры (info!=null)";
						return fiscalRegisterDocument;
					}

					if (!CoreHelpers.Helpers.CheckRegistrationInfo(registrationInfo, fiscalRegisterStatus, out errorString))
					{
						fiscalRegisterDocument.Error = errorString;
						return fiscalRegisterDocument;
					}

					// Paired with ClearPrintFlags in finally, which undoes the flags even after an
					// exception. It also runs after an early return that came before this line.
					if (!registrationInfo.Print) SetPrintFlags();

					// The reply's Number, Text and Date later become the document number, fiscal
					// sign and document date.
					var registrationResult = new DateTimeReply(connection.Process(new FiscalizationCommand(registrationInfo), false, false, Constants.ach(37)));
					if (!ValidateResult(registrationResult.Frame, ref errorString))
					{
						fiscalRegisterDocument.Error = errorString;
						logger.Info(string.Format("Success registration {0}", registrationResult));
						return fiscalRegisterDocument;
					}

					//отправка ОФД
					if (registrationInfo.OFD != null)
					{
						// A failed server setting does not stop registration. Each failure
						// overwrites Error, so only the last failing setting's message survives,
						// and the document fields are still filled.
						if (!string.IsNullOrEmpty(registrationInfo.OFD.Server))
						{
							var ofdAddressResult = connection.Process(new FormattedTextCommand(Constants.ach(23), registrationInfo.OFD.Server, 0), false, false, Constants.ach(6));
							if (!ValidateResult(ofdAddressResult, ref errorString))
							{
								fiscalRegisterDocument.Error = "Ошибка при установке адреса ОФД:" + errorString;
							}
						}

						// Only ports within 0..65535 are sent, and 0 passes. A port outside that
						// range is skipped silently and produces no error.
						if (registrationInfo.OFD.Port >= 0 && registrationInfo.OFD.Port <= 65535)
						{
							var ofdPortResult = connection.Process(new FormattedTextCommand(Constants.ach(24), registrationInfo.OFD.Port.ToString(), 0), false, false, Constants.ach(6));
							if (!ValidateResult(ofdPortResult, ref errorString))
							{
								fiscalRegisterDocument.Error = "Ошибка при установке порта ОФД:" + errorString;
							}
						}
					}

					//отправка ИСМ
					if (registrationInfo.ISM != null)
					{
						if (!string.IsNullOrEmpty(registrationInfo.ISM.Server))
						{
							var ismAddressResult = connection.Process(new FormattedTextCommand(Constants.ach(39), registrationInfo.ISM.Server, 0), false, false, Constants.ach(6));
							if (!ValidateResult(ismAddressResult, ref errorString))
							{
								fiscalRegisterDocument.Error = "Ошибка при установке адреса ИСМ:" + errorString;
							}
						}

						if (registrationInfo.ISM.Port >= 0 && registrationInfo.ISM.Port <= 65535)
						{
							var ismPortResult = connection.Process(new FormattedTextCommand(Constants.ach(40), registrationInfo.ISM.Port.ToString(), 0), false, false, Constants.ach(6));
							if (!ValidateResult(ismPortResult, ref errorString))
							{
								fiscalRegisterDocument.Error = "Ошибка при установке порта ИСМ:" + errorString;
							}
						}
					}

					//отправка ОКП
					if (registrationInfo.OKP != null)
					{
						if (!string.IsNullOrEmpty(registrationInfo.OKP.Server))
						{
							var okpAddressResult = connection.Process(new FormattedTextCommand(Constants.ach(41), registrationInfo.OKP.Server, 0), false, false, Constants.ach(6));
							if (!ValidateResult(okpAddressResult, ref errorString))
							{
								fiscalRegisterDocument.Error = "Ошибка при установке адреса ОКП:" + errorString;
							}
						}

						if (registrationInfo.OKP.Port >= 0 && registrationInfo.OKP.Port <= 65535)
						{
							var okpPortResult = connection.Process(new FormattedTextCommand(Constants.ach(43), registrationInfo.OKP.Port.ToString(), 0), false, false, Constants.ach(6));
							if (!ValidateResult(okpPortResult, ref errorString))
							{
								fiscalRegisterDocument.Error = "Ошибка при установке порта ОКП:" + errorString;
							}
						}
					}

					// Supplies the shift number and a fallback date. errorString may still hold
					// text from a failed server setting at this point.
					var fiscalRegisterUseInfo = ReadFiscalDocument(errorString);
					fiscalRegisterDocument.FdNumber = registrationResult.Number;
					fiscalRegisterDocument.FiscalSign = registrationResult.Text;
					// The date from the registration reply wins, and the value read back from the
					// document is used only when the reply carried none.
					fiscalRegisterDocument.FdDate = registrationResult.Date ?? fiscalRegisterUseInfo.FdDate;
					fiscalRegisterDocument.ShiftNumber = fiscalRegisterUseInfo.ShiftNumber;

					// The true flag differs from the other methods here, which all pass false
					// after their commands.
					FillResult(fiscalRegisterDocument, true);

					logger.Info(string.Format("Success registration {0}", fiscalRegisterDocument));

					return fiscalRegisterDocument;
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "Exception while Registration");
					return new FiscalRegisterDocumentResult() { Error = string.Concat("Registration ", GetRegistrationTypeName(registrationInfo.Type), " Exception: ", ex.Message) };
				}
				finally
				{
					// Runs before the connection is released, so the flag reset still reaches the
					// device in ReleaseConnection mode.
					if (!registrationInfo.Print) ClearPrintFlags();
					if (Settings.ReleaseConnection && connection != null)
						connection.CanRead();
				}
			}
		}
	}
}
