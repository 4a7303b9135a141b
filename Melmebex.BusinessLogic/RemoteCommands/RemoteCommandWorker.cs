/*
 * Pulls remote commands for a fiscal register and a card terminal from a server, runs them, and
 * posts their results back. Work starts either from a background loop that polls every ten seconds
 * or from an embedded web server's request event; both paths first resend stored results, then
 * fetch and process new commands. The body returned by each result post is parsed as more commands
 * and processed in turn, so sending and processing recurse through _commandsHandle. Results whose
 * post fails are kept in a list saved to a JSON file and retried on later passes until they
 * expire. Card operations finish later, and their results are sent from the business logic's
 * operation-result event handler. One lock object guards the queue, the pending list and the HTTP
 * calls.
 */
using NLog;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands;
using Melmebex.Core.Models.RemoteCommands.Requests;
using Melmebex.Core.Models.RemoteCommands.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Melmebex.BusinessLogic.RemoteCommands
{
    public class RemoteCommandWorker : IDisposable
    {
        #region Private fields

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly string _getCommandsResourcePath = "/api/devices/officeKKT/getCommands";
        private static readonly string _postCommandsResultPath = "/api/devices/officeKKT/commands";
        /// <summary>
        /// Used as the timeout of SpinWait.SpinUntil in the polling loop, so each pass waits 10
        /// seconds unless cancellation comes first.
        /// </summary>
        private static readonly int _taskDelayMS = 10000;

        /// <summary>
        /// Path of the JSON file that holds unsent results across restarts; set once in the
        /// constructor.
        /// </summary>
        private string _filePath = string.Empty;
        /// <summary>
        /// Guards _commands, _commandRequests and the API calls. C# lock is re-entrant on the same
        /// thread, so the nested locks taken through _commandsHandle and SendResultWithResponse do
        /// not block each other.
        /// </summary>
        private object _locker = new object();
        /// <summary>
        /// Created only in polling mode, so it stays null when the web server is used; Dispose and
        /// _taskEpilog check for null.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource;
        /// <summary>
        /// Results whose post got a non-OK status, each stamped with ErrorDateTime, waiting to be
        /// resent.
        /// </summary>
        private List<BaseCommandRequest> _commandRequests { get; set; }

        /// <summary>
        /// Commands parsed from server responses, drained in FIFO order by _commandsProcessing.
        /// </summary>
        private Queue<RemoteCommand> _commands { get; set; }

        private DateTime? _lastCommandDateTime;
        /// <summary>
        /// Set to the start time of each dequeued command.
        /// </summary>
        public DateTime? LastCommandDateTime { get => _lastCommandDateTime; set => _lastCommandDateTime = value; }

        private bool _isCommandProcessing;
        /// <summary>
        /// Set to true when a command starts and back to false when its result is built. Card
        /// operations leave it true until _bankProcessingOperationResult runs.
        /// </summary>
        public bool IsCommandProcessing { get => _isCommandProcessing; set => _isCommandProcessing = value; }

        /// <summary>
        /// Non-null only when SettingsDataManager.Settings.UseWebServer was true at construction.
        /// </summary>
        private RemoteCommandsWebServer _webServer;

        #endregion

        public RemoteCommandWorker()
        {
            // The file path must be set before GetCommandRequestsFromFile and before any result is
            // saved.
            _filePath = ProjectFileNames.RequestsFile.GetFullPath();
            _commandRequests = new List<BaseCommandRequest>();
            _commands = new Queue<RemoteCommand>();

            // Subscribed before any command can run, so the asynchronous completion of a card
            // operation always has a handler; Dispose removes it.
            MelmebexBusinessLogic.Instance.BankProcessingOperationResult += _bankProcessingOperationResult;

            logger.Debug($"Тестовый файл запросов {_filePath}");
            // Stored results are loaded before either mode starts, so the first pass can resend
            // them.
            GetCommandRequestsFromFile();

            // The two modes exclude each other: the web server triggers a pass per incoming
            // request, and otherwise the timed background loop runs.
            if (SettingsDataManager.Settings.UseWebServer)
            {
                _webServer = new RemoteCommandsWebServer();
                _webServer.CommandRequestReceived += _serverCommandRequestReceived;
                _webServer.StartWebServer(); 
            }
            else
            {
                BackgroundWorkerHandle();
            }
        }

        #region Private methods
        /// <summary>
        /// Runs the same pass as one iteration of _backgroundWork: resend stored results, then
        /// fetch and process commands. Exceptions are logged so they do not reach the web server.
        /// </summary>
        private void _serverCommandRequestReceived(object sender, EventArgs e)
        {
            try
            {
                _sendCommandResults();

                var commands = GetCommands();
                _commandsHandle(commands);
            }
            catch (Exception er)
            {
                logger.Warn(er, $"Ошибка при получении команд с сервера");
            }
        }

        /// <summary>
        /// Replaces _commandRequests with the file's contents. A missing file leaves the empty list
        /// from the constructor, a null parse gives an empty list, and a read or parse error also
        /// resets it to empty.
        /// </summary>
        private void GetCommandRequestsFromFile()
        {
            try
            {
                if (!string.IsNullOrEmpty(_filePath) && File.Exists(_filePath))
                {
                    var requestsFromFile = File.ReadAllText(_filePath).JsonToObject<List<BaseCommandRequest>>();
                    _commandRequests = requestsFromFile ?? new List<BaseCommandRequest>();
                    logger.Debug($"Из файла продначитано {_commandRequests.Count} объектов");
                }
            }
            catch (Exception er)
            {
                _commandRequests = new List<BaseCommandRequest>();
                logger.Warn(er, $"Ошибка при получения файла запросов");
            }
        }

        /// <summary>
        /// Overwrites the whole file with the current list. Write errors are only logged, so the
        /// in-memory list and the file can differ until the next save succeeds.
        /// </summary>
        private void SaveCommandRequestsToFile()
        {
            try
            {
                logger.Debug($"Файл запросов {_filePath}");
                File.WriteAllText(_filePath, _commandRequests.ToJson());
            }
            catch (Exception er)
            {
                logger.Error(er, $"Ошибка при сохранении файла запросов");
            }
        }

        /// <summary>
        /// Starts _backgroundWork with the token and schedules _taskEpilog to dispose the token
        /// source once the loop task ends.
        /// </summary>
        private void BackgroundWorkerHandle()
        {
            _cancelTokenSource = new CancellationTokenSource();
            var task = Task.Factory.StartNew(_backgroundWork, _cancelTokenSource.Token);
            task.ContinueWith(_taskEpilog);
        }

        /// <summary>
        /// Воркер для отправки результатов выполнения локальных команд и получения и выполнения команд на кассу с сервера
        /// </summary>
        private void _backgroundWork()
        {
            // SpinUntil returns true only when cancellation is seen within the 10-second wait. The
            // loop therefore runs one pass after each quiet wait, with the first pass about 10
            // seconds after start, and exits promptly on Dispose.
            while (!SpinWait.SpinUntil(() => _cancelTokenSource.IsCancellationRequested, _taskDelayMS))
            {
                try
                {
                    _sendCommandResults();

                    var commands = GetCommands();
                    _commandsHandle(commands);
                }
                catch (Exception er)
                {
                    logger.Warn(er, $"Ошибка в воркере команд.");
                }
            }

            logger.Debug($"Воркер команд завершил работу.");
        }

        /// <summary>
        /// Resends stored results in one batch under the lock. On success the list is cleared and
        /// the file rewritten. Either way the response body is handled as new commands.
        /// </summary>
        private void _sendCommandResults()
        {
            lock (_locker)
            {
                if (_commandRequests == null || !_commandRequests.Any())
                {
                    return;
                }

                // Expiry rule: an entry is dropped once ErrorDateTime plus
                // DeleteItemsDaysBeforeToday days is earlier than now. For example, a failure at
                // 10:00 with a setting of 3 is removed on the first pass after 10:00 three days
                // later. This loop only logs the entries that RemoveAll drops next.
                foreach (var errorResult in _commandRequests.Where(e => e.ErrorDateTime.HasValue && e.ErrorDateTime.Value.AddDays(SettingsDataManager.Settings.DeleteItemsDaysBeforeToday) < DateTime.Now))
                {
                    logger.Warn($"Команда {errorResult.Id} от {errorResult.ErrorDateTime} удалена из списка команд для отправки, не получилось отправить ее за {SettingsDataManager.Settings.DeleteItemsDaysBeforeToday} дней.");
                }

                _commandRequests.RemoveAll(e => e.ErrorDateTime.HasValue && e.ErrorDateTime.Value.AddDays(SettingsDataManager.Settings.DeleteItemsDaysBeforeToday) < DateTime.Now);

                // A failed resend adds nothing new, because SendResultWithResponse skips results
                // whose Id is already in _commandRequests, and each of these is.
                var result = SendResultWithResponse(_commandRequests, out bool sendResult);
                if (sendResult)
                {
                    _commandRequests.Clear();
                    logger.Info($"Сохраненные результаты команд отправлены, список очищен.");
                    SaveCommandRequestsToFile();
                }

                // Runs even when sendResult is false; an empty string goes to the parser then.
                _commandsHandle(result);
                SaveCommandRequestsToFile();
            }
        }

        /// <summary>
        /// Обработка команд
        /// </summary>
        private void _commandsHandle(string commands)
        {
            // The JSON is parsed outside the lock. Enqueuing and draining happen inside it, so
            // commands from concurrent sources are handled one after another.
            var commandList = Helpers.GetRemoteCommandsFromJson(commands);
            lock (_locker)
            {
                foreach (var command in commandList)
                {
                    _commands.Enqueue(command);
                }

                _commandsProcessing();
            }
        }

        /// <summary>
        /// Цикл обработки команд
        /// </summary>
        private void _commandsProcessing()
        {
            // Also ends the recursion: once a server response yields no commands, the queue is
            // empty and nothing more is sent.
            if (_commands == null || !_commands.Any())
            {
                return;
            }

            // Collects synchronous results for one batch post in the finally block. Card
            // operations add nothing here because they report through the event handler.
            var results = new List<BaseCommandRequest>();
            try
            {
                while (_commands.Count > 0)
                {
                    var command = _commands.Dequeue();

                    logger.Info($"В обработку команда: Id {command.Id} Тип {command.CommandType}, команда {command.ToJson()}");
                    LastCommandDateTime = DateTime.Now;
                    IsCommandProcessing = true;

                    BaseCommandRequest result = null;

                    var fiscalRegisterSettings = MelmebexBusinessLogic.Instance.FiscalRegister?.Settings;
                    // && binds tighter than ||. A command is refused when no fiscal register
                    // settings exist, or when the register releases its connection and the command
                    // explicitly sets FreePortAfterOperation to false. If command.Settings is
                    // null, the lifted comparison to false is false, so the command goes ahead.
                    if (fiscalRegisterSettings == null || fiscalRegisterSettings.ReleaseConnection && command.Settings?.FreePortAfterOperation == false)
                    {
                        result = new BaseCommandRequest
                        {
                            Error = fiscalRegisterSettings == null ? "Не инициализирован ФР " : $"Данная ККТ недоступна, другой потребитель занял порт. Повторите попытку позднее.",
                            FinishedAt = DateTime.Now,
                            Id = command.Id,
                            Status = eCommandStatus.Error
                        };

                        // The refusal is added here and continue skips the switch and the null
                        // check below, so it is never added twice.
                        results.Add(result);
                        continue;
                    }

                    switch (command.CommandType)
                    {
                        case eCommandType.KKMPoll:
                            // A null GetFullInformation leaves result null, so nothing is reported
                            // for this command.
                            result = MelmebexBusinessLogic.Instance.FiscalRegister.GetFullInformation()?.GetKKMInfoRequest(command.Id, MelmebexBusinessLogic.Instance.BankProcessing?.Name);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.RegisterCheck:
                            var requestCheck = (RegisterCheckInfo)command;
                            var registerResult = MelmebexBusinessLogic.Instance.FiscalRegister.RegisterCheck(requestCheck);
                            if (registerResult != null && registerResult.Any())
                            {
                                // One check command can give several register results. Each
                                // carries its own CommandId, so the batch may hold several entries
                                // for one command.
                                var registerResults = registerResult.Select(e => e.GetRegisterReceiptRequest(e.CommandId));
                                results.AddRange(registerResults);
                            }
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.OpenShift:
                            var openShift = (OpenCloseShiftCommandResponse)command;
                            // A null OpenShift outcome leaves result null through ?., so no entry
                            // is reported.
                            result = MelmebexBusinessLogic.Instance.FiscalRegister.OpenShift(openShift.CashierName, openShift.CashierInn, openShift.Print, command.Settings?.CheckTimeDifference)?.GetFiscalOperationResultByLiteStatus(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.CloseShift:
                            var closeShift = (OpenCloseShiftCommandResponse)command;
                            var closeShiftResult = MelmebexBusinessLogic.Instance.FiscalRegister.CloseShift(closeShift.CashierName, closeShift.CashierInn, closeShift.Print, command.Settings?.CheckTimeDifference);
                            result = closeShiftResult?.GetCloseShiftRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.XReport:
                            var xReport = MelmebexBusinessLogic.Instance.FiscalRegister.XReport();
                            result = xReport.GetBaseFiscalRegisterRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.CashIn:
                            var paymentIn = (CashInOutComeCommandResponse)command;
                            var cashIn = MelmebexBusinessLogic.Instance.FiscalRegister.CashIncome(paymentIn.Amount, paymentIn.CashierName, paymentIn.CashierInn);
                            result = cashIn.GetBaseFiscalRegisterRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.CashOut:
                            var paymentOut = (CashInOutComeCommandResponse)command;
                            var cashOutcome = MelmebexBusinessLogic.Instance.FiscalRegister.CashOutcome(paymentOut.Amount, paymentOut.CashierName, paymentOut.CashierInn);
                            result = cashOutcome.GetBaseFiscalRegisterRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.PrintDuplicateCheck:
                            var duplicateCheck = (PrintDocumentByNumberCommandResponse)command;
                            var printDuplicate = MelmebexBusinessLogic.Instance.FiscalRegister.PrintDocumentByNumber(duplicateCheck.FdNumber);
                            result = printDuplicate.GetBaseFiscalRegisterRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.PrintNonFiscalCheck:
                            var printNonFiscalCheck = (PrintNonFiscalCommandResponse)command;
                            var fiscalRegister = MelmebexBusinessLogic.Instance.FiscalRegister;
                            var printInfos = new List<PrintInfo>();
                            // A Font equal to its default value falls back to the card terminal's
                            // FontType, or 1 when there is no terminal or settings. WrapString is
                            // sent to the printer as WrapWord, and any other wrap mode passes
                            // through unchanged.
                            var printInfo = new PrintInfo { Content = printNonFiscalCheck.Text, Font = printNonFiscalCheck.Font != default ? printNonFiscalCheck.Font : (MelmebexBusinessLogic.Instance.BankProcessing?.Settings?.FontType ?? 1), DelayBetweenPrint = 0, WrapType = printNonFiscalCheck.Wrap == eWrapType.WrapString ? eWrapType.WrapWord : printNonFiscalCheck.Wrap, Align = printNonFiscalCheck.Alignment, PrintType = ePrintType.SimpleText };
                            printInfos.Add(printInfo);
                            var printNoFiscal = fiscalRegister.PrintNonFiscal(printInfos);
                            result = printNoFiscal.GetBaseFiscalRegisterRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.PrintNonFiscalSlip:
                            var printNonFiscalSlip = (PrintSlipCommandResponse)command;

                            // A barcode check failure is reported as this command's result, and
                            // nothing is printed.
                            if (!printNonFiscalSlip.BarcodesIsValid(out var printError))
                            {
                                result = printError.GetBaseFiscalRegisterRequest(command.Id);
                                IsCommandProcessing = false;
                                break;
                            }

                            // Every slip item becomes one PrintInfo sent in a single
                            // PrintNonFiscal call. A Font of 0 uses the same fallback as the
                            // non-fiscal check case.
                            var barcodePrints = MelmebexBusinessLogic.Instance.FiscalRegister.PrintNonFiscal(printNonFiscalSlip.Items.Select(item => new PrintInfo
                            {
                                Content = item.Content,
                                DelayBetweenPrint = 0,
                                Font = item.Font != 0 ? item.Font : (MelmebexBusinessLogic.Instance.BankProcessing?.Settings?.FontType ?? 1),
                                WrapType = item.Wrap,
                                Align = item.Alignment,
                                BarcodeType = item.BarcodeType,
                                PrintType = item.Type,
                                Cut = item.Cut
                            }).ToList());
                            result = barcodePrints.GetBaseFiscalRegisterRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.OpenCashDrawer:
                            var cashDrawer = MelmebexBusinessLogic.Instance.FiscalRegister.OpenCashDrawer();
                            result = cashDrawer.GetBaseFiscalRegisterRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.SetDateTime:
                            var setDateTime = (SetDateTimeCommandResponse)command;
                            var setDateTimeResult = MelmebexBusinessLogic.Instance.FiscalRegister.SetDateTime(setDateTime.DateTime);
                            result = setDateTimeResult.GetBaseFiscalRegisterRequest(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.CurrentStateReport:
                            result = MelmebexBusinessLogic.Instance.FiscalRegister.ReportOfdExchangeStatus().GetCurrentStateReportResult(command.Id);
                            IsCommandProcessing = false;
                            break;

                        case eCommandType.CardPay:
                        case eCommandType.Cancel:
                        case eCommandType.Refund:
                        case eCommandType.AcquiringReport:
                            // Returns with result still null, so nothing is added for the card
                            // operation now. Its outcome or early error is posted on its own
                            // later.
                            _bankProcessingOperationHandle(command);
                            break;

                        case eCommandType.Unknown:
                            result = new BaseCommandRequest { Error = $"Этот тип команд еще не поддерживается.", Status = eCommandStatus.Error, Id = command.Id };
                            IsCommandProcessing = false;
                            // A command type with no case here, other than Unknown, also leaves
                            // result null and gets no reply.
                            break;
                    }

                    if (result != null)
                    {
                        results.Add(result);
                    }
                }
            }
            finally
            {
                // Runs even when a device call throws. Results gathered before the exception are
                // still sent, and the exception then leaves through the callers' catch blocks.
                foreach (var result in results)
                {
                    if (!string.IsNullOrEmpty(result?.Error))
                    {
                        result.Error = Helpers.GetErrorTips(result.Error);
                    }
                }

                // A batch that fails to post is stored through SendResultWithResponse. The
                // response body, possibly holding follow-up commands, is fed back into
                // _commandsHandle, which re-enters this method.
                var resultResponse = SendResultWithResponse(results, out bool sendResult);
                _commandsHandle(resultResponse);
            }
        }

        /// <summary>
        /// Операция с банком
        /// </summary>
        /// <param name="command">Команда</param>
        private void _bankProcessingOperationHandle(RemoteCommand command)
        {
            logger.Debug($"Начинается обработка '{command.CommandType}' с операцией эквайринга");

            if (MelmebexBusinessLogic.Instance.BankProcessing is null)
            {
                SendErrorResult(command.Id, "Не инициализирован эквайринг ");
                return;
            }

            if (MelmebexBusinessLogic.Instance.FiscalRegister is null)
            {
                SendErrorResult(command.Id, "Не инициализирован ФР ");
                return;
            }

            var pollInfo = MelmebexBusinessLogic.Instance.FiscalRegister.Ping();
            if (!pollInfo.Result)
            {
                // GetErrorTips is applied here because this error bypasses the tip mapping in
                // _commandsProcessing's finally block.
                var error = Helpers.GetErrorTips(pollInfo.Error);
                SendErrorResult(command.Id, error);
                return;
            }

            var bankProcessingCommand = (BaseBankProcessingCommand)command;
            // The delay and slip count from the command change the terminal's shared settings, so
            // they remain for later operations that do not set them.
            MelmebexBusinessLogic.Instance.BankProcessing.Settings.PrintDelay = bankProcessingCommand.PrintDelay;
            MelmebexBusinessLogic.Instance.BankProcessing.Settings.PrintSlipCount = bankProcessingCommand.SlipCount;

            switch (command.CommandType)
            {
                case eCommandType.CardPay:
                    var sale = (CardPayCommand)command;
                    // Amounts are turned into integer minor units. For example, 12.345 × 100 =
                    // 1234.5, and decimal Math.Round rounds half to even, giving 1234; 12.35 gives
                    // 1235.
                    MelmebexBusinessLogic.Instance.BankProcessing.Sale(new CardPayInfo(command.Id, (int)Math.Round(sale.Amount * 100m), sale.Type));
                    break;

                case eCommandType.Cancel:
                    var cancel = (CancelCardPayCommand)command;

                    // Cancel and Refund both use CancelCardPayCommand and build the same
                    // CancelCardPayInfo; only the terminal method called differs.
                    MelmebexBusinessLogic.Instance.BankProcessing.Cancel(new CancelCardPayInfo
                    {
                        Amount = (int)Math.Round(cancel.Amount * 100m),
                        RRN = cancel.RRN,
                        ReceiptNumber = cancel.ReceiptNumber,
                        AuthorizationCode = cancel.AuthorizationCode,
                        InitialAmount = (int)Math.Round(cancel.InitialAmount * 100m),
                        Type = cancel.Type,
                        CommandId = command.Id
                    });
                    break;

                case eCommandType.Refund:
                    var refund = (CancelCardPayCommand)command;

                    MelmebexBusinessLogic.Instance.BankProcessing.Refund(new CancelCardPayInfo
                    {
                        Amount = (int)Math.Round(refund.Amount * 100m),
                        RRN = refund.RRN,
                        ReceiptNumber = refund.ReceiptNumber,
                        AuthorizationCode = refund.AuthorizationCode,
                        InitialAmount = (int)Math.Round(refund.InitialAmount * 100m),
                        Type = refund.Type,
                        CommandId = command.Id
                    });
                    break;

                case eCommandType.AcquiringReport:
                    var acquiringReport = (AcquiringReportResponse)command;
                    MelmebexBusinessLogic.Instance.BankProcessing.AcquiringReport(acquiringReport.Type, command.Id);
                    break;
            }
        }

        /// <summary>
        /// Отправка результата с ошибкой
        /// </summary>
        public void SendErrorResult(Guid commandId, string error)
        {
            logger.Info($"Команда { commandId }, с ошибкой {error}");

            // A new BaseDeviceResult here has only Error set. Its Success value decides the status
            // through FillCommandResponse.
            var baseRequest = FillCommandResponse(new BaseDeviceResult { Error = error }, commandId);
            var responses = SendResultWithResponse(new List<BaseCommandRequest> { baseRequest }, out bool sendResult);
            _commandsHandle(responses);
        }

        /// <summary>
        /// Заполнение объекта ответа на команду
        /// </summary>
        private BaseCommandRequest FillCommandResponse(BaseDeviceResult error, Guid commandId, BaseCommandRequest baseResult = null)
        {
            if (baseResult == null)
            {
                baseResult = new BaseCommandRequest();
            }

            baseResult.FinishedAt = DateTime.Now;
            baseResult.Id = commandId;
            baseResult.Error = error.Error;
            baseResult.Status = error.Success ? eCommandStatus.Success : eCommandStatus.Error;

            return baseResult;
        }

        /// <summary>
        /// Completion handler for card operations started by _bankProcessingOperationHandle. Events
        /// without a CommandId are only logged, so only events that carry one produce a reply.
        /// </summary>
        private void _bankProcessingOperationResult(object sender, BankProcessingEventArgs e)
        {
            try
            {
                logger.Info($"Финальный результат проведения операции по ТСП {e.ToJson()}");

                // Intermediate notifications are ignored; only final outcomes are reported.
                if (e.OperationEvent == eBankProcessingOperationEvents.NextReceiptOperation)
                {
                    return;
                }

                if (e.CommandId != null)
                {
                    var bankOutcome = new BankProcessingRequest
                    {
                        Error = e.TransactionInfo?.Error,
                        FinishedAt = DateTime.Now,
                        Id = e.CommandId.Value,
                        Status = e.OperationEvent != default(eBankProcessingOperationEvents) ? eCommandStatus.Success : eCommandStatus.Error,
                        AuthorizationCode = e.TransactionInfo?.AuthCode,
                        CardNumber = e.TransactionInfo?.CardNo,
                        ReceiptNumber = e.TransactionInfo?.ReceiptNumber,
                        RRN = e.TransactionInfo?.RRN,
                        Slip = e.TransactionInfo?.Slip
                    };

                    // Register data is attached only when the terminal reported no error.
                    if (string.IsNullOrEmpty(e.TransactionInfo?.Error))
                    {
                        var kkmInfo = MelmebexBusinessLogic.Instance.FiscalRegister.GetFullInformation();
                        var kkmInfoRequest = kkmInfo?.GetKKMInfoRequest(e.CommandId.Value, MelmebexBusinessLogic.Instance.BankProcessing?.Name);
                        bankOutcome.FillFiscalRegisterInfo(kkmInfoRequest);
                    }

                    IsCommandProcessing = false;

                    // Waits one second before posting the outcome. The slip is printed after the
                    // post, and follow-up commands are handled after the slip.
                    Thread.Sleep(1000);
                    var response = SendResultWithResponse(new List<BaseCommandRequest> { bankOutcome }, out bool sendResult);
                    MelmebexBusinessLogic.Instance.PrintBankProcessingSlip(e);
                    _commandsHandle(response);
                }
            }
            catch (Exception er)
            {
                logger.Warn(er, $"Ошибка при обработке события окончания операции в ТСП");
            }
        }

        /// <summary>
        /// Posts a batch under the lock and returns the raw response body. A null or empty list
        /// returns an empty string with sendResult false and makes no request.
        /// </summary>
        public string SendResultWithResponse(List<BaseCommandRequest> results, out bool sendResult)
        {
            logger.Debug($"Количество записей для отправки резульатов {results?.Count}");

            if (results == null || !results.Any())
            {
                sendResult = false;
                logger.Warn($"Нет резульататов для отправки.");
                return string.Empty;
            }

            lock (_locker)
            {
                var response = MelmebexBusinessLogic.Instance.ApiClient.ApiRequest<CommandsResultRequest>(_postCommandsResultPath, new CommandsResultRequest { Results = results }, HttpMethod.Post, out var statusCode);
                if (statusCode != HttpStatusCode.OK)
                {
                    // On any non-OK status, each result whose Id is not already pending is stamped
                    // with the failure time, added and saved. Results already pending keep their
                    // first ErrorDateTime, so their expiry counts from the first failure.
                    foreach (var result in results)
                    {
                        if (!_commandRequests.Any(e => e.Id == result.Id))
                        {
                            result.ErrorDateTime = DateTime.Now;
                            _commandRequests.Add(result);
                            SaveCommandRequestsToFile();

                            logger.Info($"Отправленная команда {result.Id}, статус {statusCode}");
                        }
                    }
                }

                sendResult = statusCode == HttpStatusCode.OK;
                return response;
            }
        }

        /// <summary>
        /// Получения списка команд
        /// </summary>
        public string GetCommands()
        {
            lock (_locker)
            {
                // Sends an empty string by POST and returns only the raw response text. The typed
                // result and status code are not used, and the caller parses the text again.
                var response = MelmebexBusinessLogic.Instance.ApiClient.ApiRequest<string, GetCommandsResult<RemoteCommand>>(_getCommandsResourcePath, string.Empty, HttpMethod.Post, out string responseString, out var statusCode);
                return responseString;
            }
        }

        /// <summary>
        /// Detaches from the web server and the business-logic event, then cancels the token so the
        /// polling loop exits. In web server mode there is no token source, and ?. skips the call.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_webServer != null)
                {
                    _webServer.CommandRequestReceived -= _serverCommandRequestReceived;
                    _webServer.Dispose();
                }

                MelmebexBusinessLogic.Instance.BankProcessingOperationResult -= _bankProcessingOperationResult;

                var source = _cancelTokenSource;
                source?.Cancel();
            }
            catch (Exception er)
            {
                logger.Warn(er, $"Ошибка при закрытии приложения");
            }
        }

        /// <summary>
        /// Runs after the loop task ends, so the token source is disposed only after the loop no
        /// longer reads it.
        /// </summary>
        private void _taskEpilog(Task task)
        {
            var source = _cancelTokenSource;
            source?.Dispose();
        }
        #endregion
    }
}
