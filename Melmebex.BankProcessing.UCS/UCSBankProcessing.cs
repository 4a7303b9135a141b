/*
 * Drives a card-payment terminal through the UCS_MA library: each operation loads the library from
 * m_BinPath, creates a handle on m_LogPath, exchanges text messages through eftp_do and then
 * destroys the handle and frees the library. Init takes paths and the terminal id from JSON
 * settings; DoPing and DoPOS_Eft can also learn the terminal id from a CONVERT_STRING reply. Sale,
 * Cancel, Refund and AcquiringReport check their input on the caller's thread and then run DoPOS
 * on a background task. DoPOS and DoPing share m_LockObj, so only one exchange with the library
 * runs at a time. Results reach callers only through the OperationChanged and ReconciliationFinish
 * events, raised by whichever thread finished the work.
 */
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using System;
using UCSMA = UCS_MALib.UCS_MA;
using NLog;
using System.Runtime.InteropServices;
using Melmebex.Core.Devices.Interfaces;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Globalization;
using Melmebex.BankProcessing.UCS.Enums;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.FiscalRegister;


namespace Melmebex.BankProcessing.UCS
{
	public class UCSBankProcessing : Melmebex.Core.Models.Devices.GenericDevice<Melmebex.Core.Devices.Interfaces.IBankProcessing>, IBankProcessing
	{
		#region Events

		/// <summary>
		/// Raised for Sale, Cancel and Refund results and for input rejected before any exchange;
		/// it may fire on a background task thread.
		/// </summary>
		public event EventHandler<BankProcessingEventArgs> OperationChanged;
		/// <summary>
		/// Raised for TotalReport, JournalReport and ShortReport; the event is
		/// ReconciliationSuccess only when the result carries a non-empty Slip.
		/// </summary>
		public event EventHandler<BankProcessingEventArgs> ReconciliationFinish;

		#endregion

		#region Props

		public override Melmebex.Core.Enums.Devices.eDeviceType Type => Melmebex.Core.Enums.Devices.eDeviceType.BankProcessing;
		public override Melmebex.Core.Enums.eConnectionType ConnectionType => Core.Enums.eConnectionType.Console;
		public override string Name => "UCS";


		/// <summary>
		/// Until Init replaces it, ConnectionFilePath defaults to the static log path, which is
		/// already set because static initializers run before any instance exists.
		/// </summary>
		public Melmebex.Core.Models.Devices.BankProcessing.BankProcessingSettings Settings { get; private set; } = new Melmebex.Core.Models.Devices.BankProcessing.BankProcessingSettings() { ConnectionFilePath = m_LogPath1 };

		/// <summary>
		/// True only while DoPOS is inside its lock and working with the library; DoPing does not
		/// set it.
		/// </summary>
		public bool InProgress => m_InProgress;

		#endregion

		#region Variables

		private static readonly Logger m_Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Passed to eftp_create; Init replaces it with Settings.ConnectionFilePath.
		/// </summary>
		private string m_LogPath = m_LogPath1;
		private static readonly string m_LogPath1 = @"C:\Libdata\LOGS";
		/// <summary>
		/// Folder given to Load; Init rebuilds it as the parent of ConnectionFilePath plus "MacOS".
		/// </summary>
		private string m_BinPath = m_BinPath1;
		private static readonly string m_BinPath1 = @"C:\Libdata\BIN";
		/// <summary>
		/// Pause in milliseconds, used after a handshake, after a reconnect event and before
		/// retrying a Cancel as a Refund.
		/// </summary>
		private static readonly int m_PoolTime = 1000;

		/// <summary>
		/// Comes from Settings.TerminalId in Init, or from a CONVERT_STRING reply in DoPing or
		/// DoPOS_Eft; commands and reply prefixes use it left-padded with zeros to 8 characters.
		/// </summary>
		private string m_TerminalId;
		/// <summary>
		/// Command text sent for the initial handshake in DoPing and DoPOS_Eft.
		/// </summary>
		private static readonly string m_Parm = "";
		/// <summary>
		/// Shared by DoPOS and DoPing so two tasks never hold library handles at the same time.
		/// </summary>
		private object m_LockObj = new object();
		private bool m_InProgress;

		#endregion

		#region Constructors
		public UCSBankProcessing()
		{
			m_Logger.Debug("CTor");
		}

		#endregion

		#region Interface

        /// <summary>
        /// Settings must come as JSON; with no JSON the device is turned Off and initialization
        /// fails without touching the folders.
        /// </summary>
        public override Melmebex.Core.Models.Devices.PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            Melmebex.Core.Models.Devices.PollDeviceInfo result = null;
            m_Logger.Debug(string.Format("Init(startPeriodicPing:{0}, jsonSettings{1})", startPeriodicPing, string.IsNullOrEmpty(jsonSettings) ? string.Empty : "=" + jsonSettings));

            try
            {
                if (!string.IsNullOrEmpty(jsonSettings))
                {
                    Settings = jsonSettings.JsonToObject<Melmebex.Core.Models.Devices.BankProcessing.BankProcessingSettings>();
                }
                else
                {
                    State = Melmebex.Core.Enums.Devices.eDeviceStatus.Off;
                    m_Logger.Warn("Settings not found");
                    return new Melmebex.Core.Models.Devices.PollDeviceInfo() { Result = false, Error = "Settings not found" };
                }

                m_TerminalId = Settings.TerminalId;
                // With the default path the bin folder becomes C:\Libdata\MacOS, because
                // GetDirectoryName(@"C:\Libdata\LOGS") gives C:\Libdata.
                Settings.ConnectionFilePath = string.IsNullOrEmpty(Settings.ConnectionFilePath) ? m_LogPath1 : Settings.ConnectionFilePath;

				m_BinPath = Path.Combine(Path.GetDirectoryName(Settings.ConnectionFilePath), "MacOS");
				m_LogPath = Settings.ConnectionFilePath;


                // The bin folder and its software.ini must both exist; if either is missing the
                // state is set to Off and IsInitialized stays unset.
                if (!Directory.Exists(m_BinPath))
                {
                    State = Melmebex.Core.Enums.Devices.eDeviceStatus.Off;
                    result = new Melmebex.Core.Models.Devices.PollDeviceInfo() { Error = "Directory not exists" };
                }
                else if (!File.Exists(Path.Combine(m_BinPath, "software.ini")))
                {
                    State = Melmebex.Core.Enums.Devices.eDeviceStatus.Off;
                    result = new Melmebex.Core.Models.Devices.PollDeviceInfo() { Error = "Not supported IP OS" };
                }
                else
                {
                    State = Melmebex.Core.Enums.Devices.eDeviceStatus.Working;

                    // A stored successful connection skips the ping and marks the device Online;
                    // otherwise Ping(true) decides the state, but IsInitialized is set either way.
                    if (Settings.LastConnectionStatus)
                    {
                        State = Melmebex.Core.Enums.Devices.eDeviceStatus.Online;
                        result = new Melmebex.Core.Models.Devices.PollDeviceInfo() { Result = true };
                        IsInitialized = true;
                    }
                    else
                    {
                        var pingResult = Ping(true);
                        result = pingResult;
                        IsInitialized = true;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // сообщаем об ошибке
                m_Logger.Warn(ex, "Error Init");
                // Any exception while reading settings or checking paths falls through to a plain
                // failed result.
                State = Melmebex.Core.Enums.Devices.eDeviceStatus.Off;
            }

            return new Melmebex.Core.Models.Devices.PollDeviceInfo() { Result = false };
        }

        /// <summary>
        /// Pings only while no terminal id is known; once a ping or the settings supply one, the
        /// periodic check stops.
        /// </summary>
        protected override void DoCheck()
        {
            m_Logger.Trace("DoCheck()");

            if (string.IsNullOrEmpty(m_TerminalId))
                Ping();
            else
                StopCheckTask();
        }

		/// <summary>
		/// forced switches the state to Working first, so observers see an in-progress state until
		/// DoPing finishes and the state becomes Online or Off.
		/// </summary>
		public override Melmebex.Core.Models.Devices.PollDeviceInfo Ping(bool forced = false)
        {
            m_Logger.Trace("Ping(forced:{0})");
            if (forced)
                State = Core.Enums.Devices.eDeviceStatus.Working;
            bool res = DoPing(out string message);

			m_Logger.Debug($"Ping()=>{(res ? "ok" : "fail")}");

            State = (res) ? Melmebex.Core.Enums.Devices.eDeviceStatus.Online : Melmebex.Core.Enums.Devices.eDeviceStatus.Off;

			return new Melmebex.Core.Models.Devices.PollDeviceInfo() { Result = res, Error = message };
        }

        /// <summary>
        /// Validation failures raise TransactionFail at once on the caller's thread; otherwise the
        /// method returns right away and the result arrives later through OperationChanged.
        /// </summary>
        public void Sale(CardPayInfo cardPayInfo)
        {
            m_Logger.Debug($"Sale(cardPayInfo:{cardPayInfo})");

            if (cardPayInfo.Amount <= 0)
            {
                m_Logger.Warn("Amount <= 0");
                OnOperationChanged(eBankProcessingOperationEvents.TransactionFail, new BankTransactionInfo { Error = "Неверная сумма" }, cardPayInfo.CommandId);
                return;
            }

            if (!CanRun(cardPayInfo.Type, cardPayInfo.CommandId))
                return;

            Task.Factory.StartNew(() => {
                var result = DoPOS(Enums.eBankProcessingOperation.Sale, cardPayInfo.Amount, commandId: cardPayInfo.CommandId);
                m_Logger.Debug($"DoPOS()=>{(result ? "ok" : "fail")}");
            });
        }

        public void Cancel(CancelCardPayInfo cancelCardPayInfo)
        {
            m_Logger.Debug($"Cancel(request:{cancelCardPayInfo})");

            if (cancelCardPayInfo.Amount <= 0)
            {
                m_Logger.Warn("Amount <= 0");
                OnOperationChanged(eBankProcessingOperationEvents.TransactionFail, new BankTransactionInfo { Error = "Неверная сумма" }, cancelCardPayInfo.CommandId);
                return;
            }

            if (string.IsNullOrEmpty(cancelCardPayInfo.RRN))
            {
                m_Logger.Warn("RRN empty / Cancel_Full for all cards");
                OnOperationChanged(eBankProcessingOperationEvents.TransactionFail, new BankTransactionInfo { Error = "Не указан RRN" }, cancelCardPayInfo.CommandId);
                return;
            }

            if (!CanRun(cancelCardPayInfo.Type, cancelCardPayInfo.CommandId))
                return;

            // A Cancel whose Amount equals InitialAmount is sent as a full Cancel; any other
            // amount, e.g. 500 of 1000, is sent as a Refund for that amount with the same RRN.
            Task.Factory.StartNew(() => {
                var operation = cancelCardPayInfo.InitialAmount == cancelCardPayInfo.Amount
                    ? Melmebex.BankProcessing.UCS.Enums.eBankProcessingOperation.Cancel
                    : Melmebex.BankProcessing.UCS.Enums.eBankProcessingOperation.Refund;
                var result = DoPOS(operation, cancelCardPayInfo.Amount, cancelCardPayInfo.RRN, cancelCardPayInfo.CommandId);
                m_Logger.Debug($"DoPOS()=>{(result ? "ok" : "fail")}");
            });
        }

        /// <summary>
        /// Same checks as Cancel, but always sends a Refund operation for the given RRN and amount.
        /// </summary>
        public void Refund(CancelCardPayInfo refundCardPayInfo)
        {
            m_Logger.Debug($"Refund(request:{refundCardPayInfo})");

            if (refundCardPayInfo.Amount <= 0)
            {
                m_Logger.Warn("Amount <= 0");
                OnOperationChanged(eBankProcessingOperationEvents.TransactionFail, new BankTransactionInfo { Error = "Неверная сумма" }, refundCardPayInfo.CommandId);
                return;
            }

            if (string.IsNullOrEmpty(refundCardPayInfo.RRN))
            {
                m_Logger.Warn("RRN empty");
                OnOperationChanged(eBankProcessingOperationEvents.TransactionFail, new BankTransactionInfo { Error = "Не указан RRN" }, refundCardPayInfo.CommandId);
                return;
            }

            if (!CanRun(refundCardPayInfo.Type, refundCardPayInfo.CommandId))
                return;

            Task.Factory.StartNew(() => {
                var result = DoPOS(Melmebex.BankProcessing.UCS.Enums.eBankProcessingOperation.Refund, refundCardPayInfo.Amount, refundCardPayInfo.RRN, refundCardPayInfo.CommandId);
                m_Logger.Debug($"DoPOS()=>{(result ? "ok" : "fail")}");
            });
        }

        /// <summary>
        /// Does not go through CanRun; unknown report types keep the TotalReport default, and
        /// amount 0 is passed because report commands carry no amount.
        /// </summary>
        public void AcquiringReport(eAcquiringReportType type = eAcquiringReportType.Total, Guid? commandId = null)
        {
            m_Logger.Debug($"AcquiringReport(type:{type}, commandId:{(commandId.HasValue ? $"={commandId.Value.ToString()}" : "")})");

            Task.Factory.StartNew(() => {
                var opType = Enums.eBankProcessingOperation.TotalReport;
                switch (type)
                {
                    case eAcquiringReportType.Total:
                        opType = Enums.eBankProcessingOperation.TotalReport;
                        break;
                    case eAcquiringReportType.Detailed:
                        opType = Enums.eBankProcessingOperation.JournalReport;
                        break;
                    case eAcquiringReportType.Short:
                        opType = Enums.eBankProcessingOperation.ShortReport;
                        break;
                }

                var result = DoPOS(opType, 0, commandId: commandId);
                m_Logger.Debug($"DoPOS()=>{(result ? "ok" : "fail")}");
            });
        }

		#endregion

		#region Functions
		/// <summary>
		/// Preauth_ReInet is the only pay type rejected here; rejection raises TransactionFail with
		/// the caller's commandId.
		/// </summary>
		private bool CanRun(ePosPayType type, Guid? commandId)
		{
			switch (type)
            {
                case ePosPayType.Preauth_ReInet:
                    m_Logger.Warn("Not supported ePosPayType");
                    OnOperationChanged(eBankProcessingOperationEvents.TransactionFail, new BankTransactionInfo { Error = "Not supported ePosPayType" }, commandId);
					return false;
                default:
					return true;
			}
		}

		/// <summary>
		/// Holds the lock for the whole exchange: load the library, create a handle, make sure the
		/// terminal id is known, send the command, then read reply lines until the exchange ends.
		/// Every path raises exactly one outcome event through OnOperationChanged, and the finally
		/// block releases whatever eftp_da and handle refer to, which DoPOSCommand may have
		/// replaced by reference.
		/// </summary>
		private bool DoPOS(Enums.eBankProcessingOperation operation, int amount = 0, string rrn = null, Guid? commandId = null)
		{
			lock (m_LockObj)
			{
				UCSMA eftp_da = null;
				string handle = null;

				try
				{
					m_Logger.Debug($"DoPOS(op:{operation}, amount:{amount}, rrn:{rrn}, commandId:{commandId})");
					m_InProgress = true;

					eftp_da = new UCSMA();
					var resLoad = eftp_da.Load(m_BinPath);
					// Any non-empty result from Load counts as failure, and the operation ends
					// before a handle is created.
					if (resLoad != "")
					{
						OnOperationChanged(operation, commandId, new BankTransactionInfo { Error = "Не удалось загрузить библиотеку эквайринга" });
						return false;
					}

					handle = eftp_da.eftp_create(m_LogPath);

					if (operation == Enums.eBankProcessingOperation.Message)
						return DoPOS_Eft(ref eftp_da, ref handle, operation, commandId);

					// Without a terminal id no command can be built, so the handshake in DoPOS_Eft
					// runs first to obtain it.
					if (string.IsNullOrEmpty(m_TerminalId))
					{
						if (!DoPOS_Eft(ref eftp_da, ref handle, operation, commandId))
							return false;
					}

					#region Do Operation

					var cmdSend = new StringBuilder();
					var response = string.Empty;
					var lastResponse = string.Empty;

					var cmd = GetCommand(operation, amount, rrn);
					// Each pass sends cmd; while the reply line starts with "result" the loop
					// repeats. Only a response of "" moves on to reading the receipt; any other
					// value becomes an error event below.
					do
					{
						m_Logger.Debug("cmd=>"+ cmd);
						response = eftp_da.eftp_do(handle, cmd, ref lastResponse);
						m_Logger.Debug("response=>" + response + ", lastResponse=>" + lastResponse);
						// Reconnect events (EVENT;E=1;W=) and error events are handled here before
						// the reply text is inspected.
						if (!DoPOSCommand(ref eftp_da, ref handle, lastResponse, operation, commandId))
							return false;

						if (lastResponse.StartsWith("result"))
						{
							response = "result";
						}
						else
						{
							// For a Cancel the terminal rejected with error_with_stack, the
							// command is rebuilt as a Refund with the same RRN and amount and
							// retried after m_PoolTime.
							if (lastResponse.StartsWith("error_with_stack") && operation == Enums.eBankProcessingOperation.Cancel)
							{
								cmd = GetCommand(Enums.eBankProcessingOperation.Refund, amount, rrn);
								response = "result";

                                System.Threading.Thread.Sleep(m_PoolTime);
							}

							System.Threading.Thread.Sleep(100);
						}
					} while (response == "result");

					if (response != "")
					{
						OnOperationChanged(operation, commandId, new BankTransactionInfo { Error = GetError(lastResponse) });
						return false;
					}

					BankTransactionInfo bankTransactionInfo = new BankTransactionInfo();
					ParseParams(bankTransactionInfo, lastResponse);

					bool closeParamsReportAvaible = false;
					bool closeReportStarted = false;
					bool closeReportAvaible = false;

					// Reads reply lines while eftp_da returns "", adding result fields and slip
					// text to bankTransactionInfo as they arrive.
					do
					{
						cmd = "";
						lastResponse = "";
						m_Logger.Debug("wait response");

						response = eftp_da.eftp_do(handle, cmd, ref lastResponse);
						m_Logger.Debug("response=>" + response + ", lastResponse=>" + lastResponse);

						// Seeing at least one "" response is what lets a TotalReport count as
						// finished below.
						if (response == "")
						{
							if (!closeReportAvaible)
							{
								closeReportAvaible = true;
							}
						}

						// A RECEIPT_COPY line for this terminal switches on skipping: from then on
						// every RECEIPT_COPY line is left out of parsing and of the slip.
						if (lastResponse.StartsWith("ESC1;p=RECEIPT_COPY;p=" + m_TerminalId.PadLeft(8, '0') + ";"))
						{
							closeParamsReportAvaible = true;
						}
						else
						{
							// After a CLOSE_REPORT line has been seen, the next ESC1;p=END; line
							// ends the read loop at once.
							if (lastResponse.StartsWith("ESC1;p=CLOSE_REPORT;p="))
							{
								closeReportStarted = true;
							}

							if (!(lastResponse.StartsWith("ESC1;p=RECEIPT_COPY;p=") && closeParamsReportAvaible))
							{
								if (closeReportStarted && lastResponse.StartsWith("ESC1;p=END;"))
								{
									m_Logger.Info("Operation complete");
									break;
								}

								// Every kept line first goes through DoPOSCommand, which may
								// reconnect or turn an error event into a failure event.
								if (!DoPOSCommand(ref eftp_da, ref handle, lastResponse, operation, commandId))
									return false;

								ParseParams(bankTransactionInfo, lastResponse);

								cmdSend.AppendLine(lastResponse);
							}
						}
					} while (response == "");

					// A total report that never reached a "" response is reported as failed with
					// the text of the last reply.
					if (operation == Enums.eBankProcessingOperation.TotalReport)
					{
						if (!closeReportAvaible)
						{
							OnOperationChanged(operation, commandId, new BankTransactionInfo { Error = GetError(lastResponse) });
							return false;
						}
					}

					if (bankTransactionInfo.OperationCode == "result")
					{
						var align = Extensions.AlignText(" ", Core.Enums.Devices.FiscalRegister.eAlignType.Center, 48);
						bankTransactionInfo.Slip = string.IsNullOrEmpty(bankTransactionInfo.Slip) ? align : $"{bankTransactionInfo.Slip}\n{align}";
					}

					// event info
					OnOperationChanged(operation, commandId, bankTransactionInfo);

					return true;

					#endregion //Do Operation
				}
				catch (COMException ex)
				{
					m_Logger.Warn(ex, "Debug info");

					OnOperationChanged(operation, commandId, new BankTransactionInfo { Error = "Не удается подключиться к эквайрингу" });
					return false;
				}
				catch (Exception ex)
				{
					m_Logger.Warn(ex, "Debug info");

					OnOperationChanged(operation, commandId, new BankTransactionInfo { Error = ex.Message });
					return false;
				}
				finally
				{
					// Runs on every exit, including early returns, so the library is released even
					// when the handshake or a command fails.
					m_InProgress = false;
					if (eftp_da != null)
					{
						// закрываем и уничтожаем COM-объект
						eftp_da.eftp_destroy(handle);
						eftp_da.Free();
					}
				}
			}
		}

		/// <summary>
		/// The handshake needs the first reply to begin with "ESC1;p=CONVERT_STRING;" and takes the
		/// terminal id from it. It then keeps reading while eftp_do returns "result" and succeeds
		/// only if the final return is "complete". The library and handle are passed by reference
		/// because DoPOSCommand may replace them during the loop.
		/// </summary>
		private bool DoPOS_Eft(ref UCSMA eftp_da, ref string handle, Enums.eBankProcessingOperation index, Guid? commandId = null)
		{
			var cmd = m_Parm;
			string response_string = "";

			m_Logger.Debug("cmd=>" + cmd);
			string res = eftp_da.eftp_do(handle, cmd, ref response_string);
			m_Logger.Debug($"eftp_da.eftp_do(handle, cmd, ref res_str):res={res}, res_str={response_string}");

			if (!CheckResponse(response_string, index, commandId))
				return false;

			// Unlike DoPing, a "result" return is accepted here as well as "".
			if (res != "" && res != "result")
            {
                OnOperationChanged(index, commandId, new BankTransactionInfo { Error = GetError(response_string) });
                return false;
			}

            if (!response_string.StartsWith("ESC1;p=CONVERT_STRING;"))
            {
                OnOperationChanged(index, commandId, new BankTransactionInfo { Error = GetError(response_string) });
                return false;
			}

			// The prefix is 22 characters and the last 4 are dropped, so the id is the text
			// between them; a reply of "ESC1;p=CONVERT_STRING;" + "1234" + four more characters
			// gives "1234".
			m_TerminalId = response_string.Substring(22, response_string.Length - 26);

			do
			{
				response_string = "";
				cmd = "";
				m_Logger.Debug("cmd=>" + cmd);
				res = eftp_da.eftp_do(handle, cmd, ref response_string);

				if (!DoPOSCommand(ref eftp_da, ref handle, response_string, index, commandId))
				{
					return false;
				}

				m_Logger.Debug($"eftp_da.eftp_do(handle, cmd, ref res_str):res={res}, res_str={response_string}");
			} while (res == "result");

			// The pause comes after the read loop and before the final status check.
			System.Threading.Thread.Sleep(m_PoolTime);

			if (res != "complete")
			{
                OnOperationChanged(index, commandId, new BankTransactionInfo { Error = GetError(response_string) });
                return false;
            }

			return true;
		}

		/// <summary>
		/// Null or empty replies pass. Replies starting "EVENT;E=1;W=" make it wait m_PoolTime,
		/// free the current library, load a new one, create a new handle and run the handshake
		/// again. Any other reply goes to CheckResponse.
		/// </summary>
		private bool DoPOSCommand(ref UCSMA eftp_da, ref string handle, string response, Enums.eBankProcessingOperation operation, Guid? commandId = null)
		{
			if (string.IsNullOrEmpty(response))
				return true;

			if (!response.StartsWith("EVENT;E=1;W="))
				return CheckResponse(response, operation, commandId);

			System.Threading.Thread.Sleep(m_PoolTime);

			// закрываем и уничтожаем COM-объект
			eftp_da.eftp_destroy(handle);
			eftp_da.Free();

			// The new object and handle are written back through ref, so the caller's finally
			// block releases these and not the freed ones.
			eftp_da = new UCSMA();
			var resLoad = eftp_da.Load(m_BinPath);
			if (resLoad != "")
			{
				OnOperationChanged(operation, commandId, new BankTransactionInfo { Error = "Invalid Handle" });
				return false;
			}

			handle = eftp_da.eftp_create(m_LogPath);
			return DoPOS_Eft(ref eftp_da, ref handle, operation, commandId);
		}

		/// <summary>
		/// Only replies starting "EVENT;E=" can fail. The two characters after that prefix are the
		/// code: "00" passes, "01" and "02" get fixed messages, and others become "Ошибка " plus
		/// the code, ": " and the rest. For example "EVENT;E=12abc" gives "Ошибка 12: abc". An
		/// event reply with fewer than two characters after the prefix makes Substring throw, and
		/// the caller's catch handles it.
		/// </summary>
		private bool CheckResponse(string response, Enums.eBankProcessingOperation operation, Guid? commandId = null)
		{
			if (string.IsNullOrEmpty(response))
				return true;

			if (!response.StartsWith("EVENT;E="))
				return true;

			var error = response.Substring(8, response.Length - 8);
			var code = error.Substring(0, 2);
			if (code == "00")
				return true;

			if (code == "01")
				error = "Invalid Handle";
			else if (code == "02")
				error = "!!!Проверьте связь с эквайрингом!!!";
			else
				error = "Ошибка " + error.Insert(2, ": ");

			OnOperationChanged(operation, commandId, new BankTransactionInfo { Error = error });
			return false;
		}

		/// <summary>
		/// Runs the same handshake as DoPOS_Eft under the same lock, but stops after the first
		/// reply: success needs eftp_do to return "" and the reply to start with the CONVERT_STRING
		/// prefix. On success m_TerminalId is updated, which is why DoCheck stops after the first
		/// good ping. message stays empty on success and holds the error text otherwise.
		/// </summary>
		private bool DoPing(out string message)
		{
			lock (m_LockObj)
			{
				UCSMA eftp_da = null;
				string handle = null;
				string cmdSend;
				message = string.Empty;

				string resp_str;

				try
				{
					m_Logger.Debug($"DoPing()");

					eftp_da = new UCSMA();
					var resLoad = eftp_da.Load(m_BinPath);
					if (resLoad != "")
					{
						message = "Не удалось загрузить библиотеку эквайринга";
						return false;
					}

					handle = eftp_da.eftp_create(m_LogPath);
					cmdSend = m_Parm;
					resp_str = "";
					m_Logger.Debug("cmd=>" + cmdSend);
					string res = eftp_da.eftp_do(handle, cmdSend, ref resp_str);
					m_Logger.Debug($"Ping: resp_out: res={res}({resp_str})");

					if (res != "")
					{
						// ошибка
						message = GetError(resp_str);
						return false;
					}

					if (!resp_str.StartsWith("ESC1;p=CONVERT_STRING;"))
					{
						message = GetError(resp_str);
						return false;
					}

					// The pause runs while the handle is still open, before the id is taken and
					// the finally block releases the library.
					System.Threading.Thread.Sleep(m_PoolTime);
					m_TerminalId = resp_str.Substring(22, resp_str.Length - 26);
				}
				catch (COMException ex)
				{
					message = "Не удается подключиться к эквайрингу";
					m_Logger.Warn(ex, "Debug info");
					return false;
				}
				catch (Exception ex)
				{
					message = ex.Message ?? "";
					m_Logger.Warn(ex, "Debug info");
					return false;
				}
				finally
				{
					if (eftp_da != null)
					{
						// закрываем и уничтожаем COM-объект
						eftp_da.eftp_destroy(handle);
						eftp_da.Free();
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Builds commands as the SendCmd text, then the terminal id zero-padded to 8, then the
		/// operation text, then any fields. For a Sale with id "1234" and amount 15000 the tail is
		/// "00001234" + Sale text + "000000015000". Cancel and Refund add the RRN padded to 12
		/// before the 12-digit amount. CloseReport adds the raw rrn. Operations not listed here
		/// give "".
		/// </summary>
		private string GetCommand(Enums.eBankProcessingOperation clearCommand, int amount = 0, string rrn = null)
		{
			switch (clearCommand)
			{
				case Enums.eBankProcessingOperation.Sale:
					return Enums.eBankProcessingOperation.SendCmd.GetDescription()
						+ m_TerminalId.PadLeft(8, '0')
						+ Enums.eBankProcessingOperation.Sale.GetDescription()
						+ amount.ToString().PadLeft(12, '0');

				case Enums.eBankProcessingOperation.Cancel:
					return Enums.eBankProcessingOperation.SendCmd.GetDescription() +
						m_TerminalId.PadLeft(8, '0')
							+ Enums.eBankProcessingOperation.Cancel.GetDescription()
							+ rrn.PadLeft(12, '0')
							+ amount.ToString().PadLeft(12, '0');

				case Enums.eBankProcessingOperation.Refund:
					return Enums.eBankProcessingOperation.SendCmd.GetDescription()
						+ m_TerminalId.PadLeft(8, '0')
						+ Enums.eBankProcessingOperation.Refund.GetDescription()
						+ rrn.PadLeft(12, '0')
						+ amount.ToString().PadLeft(12, '0');

				case Enums.eBankProcessingOperation.TotalReport:
					return Enums.eBankProcessingOperation.SendCmd.GetDescription()
									+ m_TerminalId.PadLeft(8, '0')
									+ Enums.eBankProcessingOperation.TotalReport.GetDescription();

				case Enums.eBankProcessingOperation.ConvertString:
					return Enums.eBankProcessingOperation.SendCmd.GetDescription()
						+ m_TerminalId.PadLeft(8, '0')
						+ Enums.eBankProcessingOperation.ConvertString.GetDescription();

				case Enums.eBankProcessingOperation.JournalReport:
					return Enums.eBankProcessingOperation.SendCmd.GetDescription()
									+ m_TerminalId.PadLeft(8, '0')
									+ Enums.eBankProcessingOperation.JournalReport.GetDescription();

				case Enums.eBankProcessingOperation.ShortReport:
					return Enums.eBankProcessingOperation.SendCmd.GetDescription()
									+ m_TerminalId.PadLeft(8, '0')
									+ Enums.eBankProcessingOperation.ShortReport.GetDescription();

				case Enums.eBankProcessingOperation.CloseReport:
					return Enums.eBankProcessingOperation.SendCmd.GetDescription()
						+ m_TerminalId.PadLeft(8, '0')
						+ Enums.eBankProcessingOperation.CloseReport.GetDescription()
						+ rrn;
			}

			return "";
		}

		/// <summary>
		/// Slip lines start "TXT;p=ESC1;" plus the 8-character terminal id, 19 characters that are
		/// cut off before each line is added to Slip on a new line. Result lines start
		/// "ESC1;p=RESULT;p=" plus the id. After that prefix is removed, the text is split on ESC
		/// (0x1B): field 1 is CardNo, field 3 is ResponseText, and field 0 holds fixed-width data.
		/// </summary>
		private void ParseParams(BankTransactionInfo cardPayInfo, string respString)
		{
			if (string.IsNullOrEmpty(respString))
				return;

            if (respString.StartsWith("TXT;p=ESC1;" + m_TerminalId.PadLeft(8, '0')))
            {
                var slip = respString.Remove(0, 19);
                cardPayInfo.Slip = string.IsNullOrEmpty(cardPayInfo.Slip) ? slip : $"{cardPayInfo.Slip}\n{slip}";
            }

			if (!respString.StartsWith("ESC1;p=RESULT;p=" + m_TerminalId.PadLeft(8, '0')))
				return;

			var respToken = respString.Replace("ESC1;p=RESULT;p=" + m_TerminalId.PadLeft(8, '0'), "");

			string[] respArray = respToken.Split(new char[] { '\u001B' });

            if (respArray.Length == 0)
                return;

            if (respArray.Length > 1)
                cardPayInfo.CardNo = respArray[1];
            if (respArray.Length > 3)
                cardPayInfo.ResponseText = respArray[3];

            m_Logger.Debug($"ParseParams:CardNo={cardPayInfo.CardNo}");

			string amountString;
			int amount;
			DateTime dateTime;

            #region ResponseCode

			m_Logger.Debug($"ParseParams:ResponseText={cardPayInfo.ResponseText}");

			respToken = respArray[0];
            // Field 0 layout: position 2 is the one-character OperationCode, positions 3 to 14 are
            // a 12-digit amount, then an 8-character date, a 15-character merchant code, a
            // 12-character RRN, a 2-character response code and the remaining auth code. Each
            // length check stops parsing as soon as a part is missing, so earlier fields stay
            // filled.
            cardPayInfo.OperationCode = respToken.Substring(2, 1);
			m_Logger.Debug($"ParseParams:OperationCode={cardPayInfo.OperationCode}");

            #endregion //ResponseCode

            #region Ammout

			if (respToken.Length < 15)
			{
				return;
			}

            // The amount is in hundredths: "000000012345" trims to "12345" and gives 123.45. An
            // all-zero amount trims to "", TryParse fails, and Amount keeps its earlier value.
            amountString = respToken.Substring(3, 12).TrimStart('0');
            if (int.TryParse(amountString, out amount))
			{
                cardPayInfo.Amount = amount / 100m;
				m_Logger.Debug($"cardPayInfo.Amount={cardPayInfo.Amount}");
			}

            #endregion //Ammout

			if (respToken.Length < 24)
			{
				return;
			}

			respToken = respToken.Remove(0, 15);
			if (respToken.Length < 8)
			{
				return;
			}

			string merchCode = respToken.Substring(0, 8);
			// Parsed as yyyyMMdd; if parsing fails DateTime keeps its earlier value, but the 8
			// characters are removed anyway.
			if (DateTime.TryParseExact(merchCode, "yyyyMMdd", new CultureInfo("es-ES"), DateTimeStyles.None, out dateTime))
			{
				cardPayInfo.DateTime = dateTime;
				m_Logger.Debug($"DateTime={cardPayInfo.DateTime}");
			}

			respToken = respToken.Remove(0, 8);
			if (respToken.Length < 15)
			{
				return;
			}

            cardPayInfo.MerchantCode = respToken.Substring(0, 15).TrimStart('0');

			m_Logger.Debug($"MerchantCode={cardPayInfo.MerchantCode}");
			respToken = respToken.Remove(0, 15);
			if (respToken.Length < 12)
			{
				return;
			}

			cardPayInfo.RRN = respToken.Substring(0, 12);

			m_Logger.Debug($"RRN={cardPayInfo.RRN}");
			respToken = respToken.Remove(0, 12);
			if (respToken.Length < 2)
			{
				return;
			}

			cardPayInfo.ResponseCode = respToken.Substring(0, 2);

            m_Logger.Debug($"ResponseCode={cardPayInfo.ResponseCode}");
            respToken = respToken.Remove(0, 2);

            cardPayInfo.AuthCode = respToken;
			m_Logger.Debug($"AuthCode={cardPayInfo.AuthCode}");
		}
		#endregion

		#region Функции для передачи сообщений наружу
		/// <summary>
		/// Maps an internal operation to an outgoing event. Reports go to ReconciliationFinish:
		/// success if Slip is non-empty, otherwise TransactionFail. Sale, Cancel and Refund go to
		/// OperationChanged with the event chosen by ResponseCode. Any other operation, such as
		/// Message, raises nothing.
		/// </summary>
		private void OnOperationChanged(Enums.eBankProcessingOperation operation, Guid? commandId, BankTransactionInfo data)
		{
			switch (operation)
			{
				case Enums.eBankProcessingOperation.TotalReport:
				case Enums.eBankProcessingOperation.JournalReport:
				case Enums.eBankProcessingOperation.ShortReport:
					OnReconciliationFinish(data, string.IsNullOrEmpty(data.Slip) ? eBankProcessingOperationEvents.TransactionFail : eBankProcessingOperationEvents.ReconciliationSuccess, commandId);
					return;
				case Enums.eBankProcessingOperation.Sale:
				case Enums.eBankProcessingOperation.Cancel:
				case Enums.eBankProcessingOperation.Refund:
					break;
				default:
					return;
			}

			var opEvent = GetItemEvent(data.ResponseCode);
			// A failure built from a bank reply has no Error yet, so ResponseText is used as the
			// failure text; errors set earlier in this class are kept.
			if (opEvent == eBankProcessingOperationEvents.TransactionFail && string.IsNullOrEmpty(data.Error))
				data.Error = data.ResponseText;

			OnOperationChanged(opEvent, data, commandId);
		}

		private void OnOperationChanged(eBankProcessingOperationEvents opEvent, BankTransactionInfo data = null, Guid? commandId = null)
        {
            m_Logger.Debug($"OnOperationChanged(opEvent:{opEvent}, data:{data}, commandId:{(commandId.HasValue ? $"={commandId.Value.ToString()}" : "")})");

            // публикуем оповещение о смене состояния только когда кто то на него подписался
            OperationChanged?.Invoke(this, new BankProcessingEventArgs(opEvent, data, commandId));
        }

        void OnReconciliationFinish(BankTransactionInfo data, eBankProcessingOperationEvents operationEvent, Guid? commandId = null)
        {
            m_Logger.Debug($"OnReconciliationFinish(data:{data}, commandId:{(commandId.HasValue ? $"={commandId.Value.ToString()}" : "")})");

            // публикуем оповещение о смене состояния только когда кто то на него подписался
            ReconciliationFinish?.Invoke(this, new BankProcessingEventArgs(operationEvent, data, commandId));
        }

        /// <summary>
        /// Only a response code of exactly "00" counts as success; null, empty or any other code
        /// means TransactionFail.
        /// </summary>
        private eBankProcessingOperationEvents GetItemEvent(string responseCode)
        {
            if (string.IsNullOrEmpty(responseCode))
                return Core.Enums.Devices.BankProcessing.eBankProcessingOperationEvents.TransactionFail;

            if (responseCode == "00")
                return Core.Enums.Devices.BankProcessing.eBankProcessingOperationEvents.TransactionSuccess;

			return Core.Enums.Devices.BankProcessing.eBankProcessingOperationEvents.TransactionFail;

		}
		#endregion

		/// <summary>
		/// "EVENT;E=" replies longer than 10 characters become "Ошибка " plus the 2-character code,
		/// ": " and the rest. Any other text longer than 8 characters loses its first 8 characters.
		/// Shorter or empty input gives "".
		/// </summary>
		static string GetError(string errorCode)
		{
			if (string.IsNullOrEmpty(errorCode))
				return "";

			if (errorCode.StartsWith("EVENT;E=") && errorCode.Length > 10)
			{
				var error = errorCode.Substring(8, errorCode.Length - 8);
				return "Ошибка " + error.Insert(2, ": ");
			}

			if (errorCode.Length > 8)
				return errorCode.Substring(8, errorCode.Length - 8);

			return "";
		}
    }
}
