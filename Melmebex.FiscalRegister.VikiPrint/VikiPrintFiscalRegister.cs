/*
 * Drives a fiscal register over a serial connection and reports its readiness to the generic
 * device framework. Init parses the JSON settings and runs a forced Ping that opens the port and
 * checks the link. It then starts periodic checks, each of which calls Ping again. OpenShift and
 * XReport send document commands on the same connection after status checks. Every connection use
 * is serialized by syncLock. When Settings.ReleaseConnection is set, operations reconnect on
 * demand and call CanRead on the connection afterwards.
 */
using System;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using Melmebex.Core.Enums;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using System.Threading;
using System.IO;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.Core.Models;

namespace Melmebex.FiscalRegister.VikiPrint
{
	/// <summary>
	/// Class representing Viki Print Fiscal Register.
	/// </summary>
	public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
	{
		/// <summary>
		/// Gets device type.
		/// </summary>
		public override eDeviceType Type
		{
			get { return eDeviceType.FiscalRegister; }
		}

		/// <summary>
		/// Gets device name.
		/// </summary>
		public override string Name
		{
			get { return "Viki Print"; }
		}

		/// <summary>
		/// Gets connetion type.
		/// </summary>
		public override eConnectionType ConnectionType
		{
			get { return eConnectionType.Usb; }
		}

		/// <summary>
		/// Gets device settings.
		/// </summary>
		public FiscalRegisterSettings Settings
		{
			get { return settings; }
			private set { settings = value; }
		}

		/// <summary>
		/// Name of file with cash register commands.
		/// </summary>
		private readonly string defaultModelName = "fn_receipt.json";

		/// <summary>
		/// Minimum supported version.
		/// </summary>
		private Version minSupportedVersion = new Version(2, 1, 4);

		/// <summary>
		/// Maximum supported version.
		/// </summary>
		private Version maxSupportedVersion = new Version(2, 4, 5);

		/// <summary>
		/// Serial port.
		/// </summary>
		private IStreamProcessor connection = null;

		/// <summary>
		/// Last operation result.
		/// </summary>
		private BaseFiscalRegisterResult lastResult = null;

		/// <summary>
		/// Definition of lock.
		/// </summary>
		private object syncLock = new object();

		/// <summary>
		/// Receipts cache.
		/// </summary>
		private FnReceiptsCache receiptsCache = null;

		/// <summary>
		/// Taxation type.
		/// </summary>
		private eTaxationType? taxationType = null;

		/// <summary>
		/// Device settings.
		/// </summary>
		private FiscalRegisterSettings settings = new FiscalRegisterSettings();

		/// <summary>
		/// Initializes a new instance of VikiPrintFiscalRegister class.
		/// </summary>
		public VikiPrintFiscalRegister()
		{
			logger.Debug("VikiPrintFiscalRegister START");
		}

		/// <summary>
		/// Initializes the device.
		/// </summary>
		/// <param name="startPeriodicPing">Starts periodic ping.</param>
		/// <param name="jsonSettings">Settings represented as JSON.</param>
		/// <returns>True if if successfull, else false.</returns>
		public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
		{
			logger.Debug(string.Format("Init: startPeriodicPing='{0}', jsonSettings = {1}", startPeriodicPing, string.IsNullOrEmpty(jsonSettings) ? string.Empty : "SET" + jsonSettings));

			PollDeviceInfo result = null;

			try
			{
				// A fresh cache is built on every Init, so receipts cached before a re-init are
				// not kept.
				receiptsCache = new FnReceiptsCache();

				SoftwareVersion = ExtractTextFromZip();

				ModelName = Name;

				// Settings are required: without JSON the device is marked Error and Init returns
				// Result = false without touching the port, leaving IsInitialized unchanged.
				if (!string.IsNullOrEmpty(jsonSettings))
					Settings = jsonSettings.JsonToObject<FiscalRegisterSettings>();
				else
				{
					State = eDeviceStatus.Error;

					logger.Warn("Init: settings are not set.");

					return new PollDeviceInfo() { Result = false };
				}

				// A forced ping always disposes any existing connection and opens a new one with
				// the just-parsed settings.
				result = this.Ping(true);
				logger.Log(result.Result ? NLog.LogLevel.Info : NLog.LogLevel.Warn, result.Result ? "Device inited." : "Device init error.");

				// Periodic checks every 2000 ms run only when the connection is kept open; in
				// ReleaseConnection mode the device is only contacted when a command is issued.
				if (startPeriodicPing && !Settings.ReleaseConnection)
				{
					CheckPeriod = 2000;
					RunCheckTask();
				}

				if (Settings.ReleaseConnection && this.connection != null)
					this.connection.CanRead();

				// IsInitialized is set whenever no exception occurred, even if the ping reported
				// failure; callers must inspect the returned result.
				IsInitialized = true;

				return result;
			} catch (Exception ex)
			{
				// Any exception here, such as malformed settings JSON, leaves the device in Error
				// state with Result = false.
				logger.Warn(ex, "Init Exception.");

				State = eDeviceStatus.Error;

				result = new PollDeviceInfo() { Result = false };
			}

			return result;
		}

		/// <summary>
		/// Check device state.
		/// </summary>
		protected override void DoCheck()
		{
			this.Ping(false);
		}

		/// <summary>
		/// Checks device ready.
		/// </summary>
		/// <param name="forced">Tells to force check.</param>
		/// <returns>True if device is ready, else false.</returns>
		public override PollDeviceInfo Ping(bool forced = false)
		{
			// The same lock guards the document commands, so a periodic DoCheck cannot interleave
			// frames with an OpenShift or XReport in progress.
			lock (syncLock)
			{
				try
				{
					// The port is reopened when a forced check is requested or when no connection
					// exists yet; otherwise the existing connection is only probed.
					if (forced || connection == null)
					{
						// Busy is shown only during forced checks, so background polling does not
						// make the device appear busy.
						if (forced) State = eDeviceStatus.Busy;

						if (connection != null) connection.Dispose();

						connection = null;

						try
						{
							// A port that cannot be opened returns at once with a specific error,
							// distinguishing an occupied port, missing user rights and any other
							// failure.
							connection = new SerialPortConnection(Settings.SerialPort.ToString(), 115200, 2000);
						} catch (IOException ex)
						{
							logger.Error(ex, string.Format("Unable to init port: {0}", Settings.SerialPort));
							State = eDeviceStatus.Error;
							Error = "Порт занят";
							return new PollDeviceInfo() { Result = false, Error = this.Error };
						} catch (UnauthorizedAccessException ex)
						{
							logger.Error(ex, string.Format("Unable to init port: {0}", Settings.SerialPort));
							State = eDeviceStatus.Error;
							Error = "У пользователя нет прав";
							return new PollDeviceInfo() { Result = false, Error = this.Error };
						} catch (Exception ex)
						{
							logger.Error(ex, string.Format("Unable to init port: {0}", Settings.SerialPort));
							State = eDeviceStatus.Error;
							Error = "Порт недоступен: " + ex.Message;
							return new PollDeviceInfo() { Result = false, Error = this.Error };
						}
						
						// The first link check after opening has no retries; failure returns
						// immediately with Error state.
						var connected = connection.Process(new PrintCommand(eCommandType.ConnectionCheck, new byte[1]), false, false, 2000);

						if (!connected.IsSuccess)
						{
							this.Error = "Устройство не подключено";
							State = eDeviceStatus.Error;
							return new PollDeviceInfo() { Result = false, Error = this.Error };
						}

						var status = ReadStatus();

						if (status != null)
						{
							// When the register reports that date confirmation is pending, the
							// current date is sent so later commands are accepted.
							if (status.Details.HasFlag(Features.DateConfirmationRequired))
							{
								var dateResult = new ResponseLog(connection.Process(new CurrentDateCommand(), false, false, 2000));
							}
						}
					}

					int attempt = 0;

					var result = connection.Process(new PrintCommand(eCommandType.ConnectionCheck, new byte[1]), false, false, 2000);

					// Up to two retries 10 ms apart follow the first check: if attempts 0 and 1
					// fail, attempt becomes 2 and the loop stops after the third check.
					while (!result.IsSuccess && attempt != 2)
					{
						attempt++;

						logger.Info(string.Format("Unable to acess device. Waiting for try # {0}", attempt));

						Thread.Sleep(10);

						result = connection.Process(new PrintCommand(eCommandType.ConnectionCheck, new byte[1]), false, false, 2000);
					}

					if (result.IsSuccess)
					{
						// A successful link check is followed by a status read; State and Error
						// come from this status read, not from the link check.
						var record = new DetailedRecord(connection.Process(new PrintCommand(eCommandType.GetStatus, new byte[0]), false, false, 2000));

						if (record.Frame.IsSuccess)
						{
							if (record.Details.Details.HasFlag(Features.DateConfirmationRequired))
							{
								connection.Process(new CurrentDateCommand(), false, false, 2000);
							}
						}

						// ModelName still equal to Name means the real model has not been read
						// yet; once replaced by the device's answer, this query is skipped on
						// later pings.
						if (ModelName == Name && record.Frame.IsSuccess)
						{
							var modelResult = new ReplyData(connection.Process(new OptionalValueCommand(StatusCode.ModelName, null), false, false, 2000));

							if (modelResult.Packet.IsSuccess)
							{
								ModelName = modelResult.Message;
							}
						}

						this.Error = record.Frame.IsSuccess ? string.Empty : "Устройство не подключено";
						State = record.Frame.IsSuccess ? eDeviceStatus.Idle : eDeviceStatus.Error;
					}
					else
					{
						this.Error = "Устройство не подключено";
						State = eDeviceStatus.Error;
					}

					// Result reflects only the link check, so it can be true while State is Error
					// because the status read failed.
					return new PollDeviceInfo() { Error = this.Error, Result = result.IsSuccess };
				} catch (Exception ex)
				{
					logger.Warn(ex, string.Format("Ping error."));

					// On an unexpected exception State and Error are left unchanged and only the
					// message is returned.
					return new PollDeviceInfo() { Error = ex.Message, Result = false };
				} finally
				{
					// The finally block also runs after the early returns above, so CanRead is
					// called on every exit in ReleaseConnection mode.
					if (Settings.ReleaseConnection && this.connection != null)
						this.connection.CanRead();
				}
			}
		}

		/// <summary>
		/// Opens shift and prints bill if needed.
		/// </summary>
		/// <param name="cashierName">Cashier's name.</param>
		/// <param name="cashierInn">Cashier's INN.</param>
		/// <param name="print">True to print bill, else false.</param>
		/// <returns>Shift open info.</returns>
		public FiscalRegisterDocumentResult OpenShift(string cashierName, string cashierInn, bool print, CheckTimeDifferenceInfo checkTimeDifferenceInfo)
		{
			logger.Debug(string.Format("OpenShift START: cashierName = {0}, cashierInn = {1}, print = {2}{3}", cashierName, cashierInn, print, checkTimeDifferenceInfo != null ? "CHECK CHECK" + checkTimeDifferenceInfo.ToJson(false, false, false, true) : string.Empty));

			lock (syncLock)
			{
				try
				{
					// In ReleaseConnection mode no connection is held between operations, so one
					// is established first and its error is returned if that fails.
					if (Settings.ReleaseConnection)
					{
						string error;

						if (!TryConnect(out error))
						{
							return new FiscalRegisterDocumentResult() { Error = error };
						}
					}

					var errorString = string.Empty;

					// The serial and FN numbers from the last stored result must pass validation
					// before a shift can be opened.
					if (!ValidateArguments(GetResult().SerialNumber, GetResult().FnNumber, ref errorString))
					{
						return new FiscalRegisterDocumentResult() { Error = errorString };
					}

					// The device clock is compared with the expected time through the supplied
					// delegates; a reported difference aborts the shift with the helper's error
					// text.
					if (Melmebex.Core.Helpers.Helpers.HasDatetimeDifference(GetDeviceDateTime, TrySetDateTime, checkTimeDifferenceInfo, out errorString, GetLastDateTime, true))
                    {
						return new FiscalRegisterDocumentResult() { Error = errorString };
                    }

					var status = ReadStatus();

					if (status != null)
                    {
						// A pending registration or an already open document blocks opening a
						// shift; a null status skips these two checks and continues.
						if (status.Details.HasFlag(Features.RegistrationPending))
						{
							return new FiscalRegisterDocumentResult() { Error = "ФН не готов к приему новых регистрации" };
                        }

						if (status.Details.HasFlag(Features.DocumentOpen))
                        {
                            return new FiscalRegisterDocumentResult() { Error = "ФН не готов к приему чеков" };
						}
                    }

                    if (!TryReadStatus(out errorString))
					{
						return new FiscalRegisterDocumentResult() { Error = errorString };
                    }

					// For a shift without a printed bill the print flags are set before the
					// command and cleared in the finally block.
					if (!print)
                    {
						SetPrintFlags();
					}

					// The cashier name and INN are sent together as one two-text command that
					// opens the shift.
					var result = connection.Process(new DualTextCommand(cashierName, cashierInn), false, false, 2000);

					if (!ValidateResult(result, ref errorString))
					{
						return new FiscalRegisterDocumentResult() { Error = errorString };
					}

					// The fiscal document produced by the shift is read back and completed with
					// common result fields before being returned.
					FiscalRegisterDocumentResult r = ReadFiscalDocument(errorString);

					this.FillResult(r, false);

					logger.Info(string.Format("OpenShift RESULT = {0}", result));

					return r;
				} catch (Exception ex)
				{
					logger.Warn(ex, "OpenShift IException.");

					// Exceptions are reported to the caller as an unknown data format error
					// carrying the exception message.
					return new FiscalRegisterDocumentResult() { Error = "Неизвестный формат данных: " + ex.Message };
				} finally
				{
					// Because this runs in finally, the flags are cleared on every exit when print
					// is false, including the early returns before SetPrintFlags.
					if (!print)
					{
						ClearPrintFlags();
					}

					if (Settings.ReleaseConnection && this.connection != null)
						this.connection.CanRead();
				}
			}
		}

		/// <summary>
		/// Prints XReport.
		/// </summary>
		/// <returns>XReport operation result.</returns>
		public BaseFiscalRegisterResult XReport()
		{
			logger.Debug("XReport START");

			lock (syncLock)
			{
				try
				{
                    if (Settings.ReleaseConnection)
					{
						string error;

						if (!TryConnect(out error))
						{
							return new BaseFiscalRegisterResult() { Error = error };
						}
					}

					var errorString = string.Empty;

					// The register status must be readable before the report command is sent;
					// otherwise its error is returned unchanged.
					if (!TryReadStatus(out errorString))
					{
						return new BaseFiscalRegisterResult() { Error = errorString };
					}

					// The X report is sent as a print command with an empty payload.
					var result = connection.Process(new PrintCommand(eCommandType.XReport, new byte[0]), false, false, 2000);

					if (!ValidateResult(result, ref errorString))
					{
						return new BaseFiscalRegisterResult() { Error = errorString };
					}

					logger.Info(string.Format("XReport command result = {0}", result));

					// The returned result carries the error string left by ValidateResult, which
					// may be empty on success.
					var report = new BaseFiscalRegisterResult() { Error = errorString };

					FillResult(report, false);

					return report;
				} catch (Exception ex)
				{
					logger.Warn(ex, "XReport IException.");

					return new BaseFiscalRegisterResult() { Error = "Неизвестный формат данных: " + ex.Message };
				} finally
				{
					// Like the other operations, the connection gets a CanRead call on every exit
					// path when ReleaseConnection is enabled.
					if (Settings.ReleaseConnection && this.connection != null)
						this.connection.CanRead();
				}
			}
		}
	}
}
