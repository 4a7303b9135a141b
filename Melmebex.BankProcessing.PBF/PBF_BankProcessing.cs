using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Melmebex.BankProcessing.PBFUtility;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;

namespace Melmebex.BankProcessing.PBF
{
    /// <summary>
    /// Терминал PBF. Каждую операцию выполняет утилита PBF.Utility (одна операция на запуск): драйвер запускает её с аргументами
    /// операции, ждёт завершения и читает результат из файла PBF_Result.json в её рабочем каталоге (код выхода всегда 0)
    /// </summary>
    public class PBF_BankProcessing : GenericDevice<IBankProcessing>, IBankProcessing
    {
        private readonly static Logger Logger = LogManager.GetCurrentClassLogger();

        private const string UtilityFileName = "PBF.Utility.exe";
        private const string ResultFileName = "PBF_Result.json";
        /// <summary>Ожидание утилиты, мс: её обмен с терминалом длится до 180 с</summary>
        private const int UtilityTimeout = 200000;

        private readonly object _operationLock = new object();

        public event EventHandler<BankProcessingEventArgs> OperationChanged;
        public event EventHandler<BankProcessingEventArgs> ReconciliationFinish;

        public bool InProgress { get; private set; }

        public BankProcessingSettings Settings { get; private set; } = new BankProcessingSettings();

        public override eDeviceType Type
        {
            get { return eDeviceType.BankProcessing; }
        }
        public override string Name
        {
            get { return "PBF"; }
        }
        public override eConnectionType ConnectionType
        {
            get { return eConnectionType.Console; }
        }

        public override PollDeviceInfo Init(bool startPeriodicPing = true, string jsonSettings = null)
        {
            Logger.Debug($"{{init}} [startPeriodicPing = {startPeriodicPing}; settings = {(string.IsNullOrEmpty(jsonSettings) ? string.Empty : "\n" + jsonSettings)}]");
            if (!string.IsNullOrEmpty(jsonSettings)) Settings = jsonSettings.JsonToObject<BankProcessingSettings>(false, false, false) ?? new BankProcessingSettings();
            var pingResult = Ping(true);
            IsInitialized = true;
            return pingResult;
        }

        protected override void DoCheck()
        {
            Ping();
        }

        public override PollDeviceInfo Ping(bool forced = false)
        {
            Logger.Trace("{method: Ping}");
            if (forced) State = eDeviceStatus.Unknown;
            var result = RunUtility(eCommandType.Ping, Settings.TerminalId);
            var isOk = result.Event != default(eBankProcessingOperationEvents);
            State = isOk ? eDeviceStatus.Ok : eDeviceStatus.Error;
            SerialNumber = isOk ? $"Терминал №{result.TransactionInfo.TerminalNo}" : SerialNumber;
            return new PollDeviceInfo { Result = isOk, Error = result.TransactionInfo?.Error };
        }

        public void Sale(CardPayInfo cardPayInfo)
        {
            Logger.Debug($"Request: Sale [{cardPayInfo}]");
            Execute(false, cardPayInfo.CommandId, eCommandType.Pay, cardPayInfo.Amount, Settings.TerminalId);
        }

        public void Cancel(CancelCardPayInfo cancelCardPayInfo)
        {
            Logger.Debug($"Request: Cancel [{cancelCardPayInfo}]");
            Execute(false, cancelCardPayInfo.CommandId, eCommandType.Cancel, cancelCardPayInfo.Amount, cancelCardPayInfo.AuthorizationCode, cancelCardPayInfo.RRN,
                    cancelCardPayInfo.ReceiptNumber, cancelCardPayInfo.InitialAmount, Settings.TerminalId);
        }

        public void Refund(CancelCardPayInfo refundCardPayInfo)
        {
            Logger.Debug($"Request: Refund [{refundCardPayInfo}]");
            Execute(false, refundCardPayInfo.CommandId, eCommandType.Refunds, refundCardPayInfo.Amount, refundCardPayInfo.AuthorizationCode, refundCardPayInfo.RRN,
                    refundCardPayInfo.ReceiptNumber, Settings.TerminalId);
        }

        public void AcquiringReport(eAcquiringReportType type = eAcquiringReportType.Reconciliation, Guid? commandId = null)
        {
            Logger.Debug($"Request: AcquiringReport [type = {type}; commandId = {commandId}]");
            var command = type == eAcquiringReportType.ShortReport ? eCommandType.ShortReport
                        : type == eAcquiringReportType.FullReport ? eCommandType.FullReport : eCommandType.Reconciliation;
            Execute(true, commandId, command, Settings.TerminalId);
        }

        /// <summary>
        /// Выполнить операцию утилитой в фоне и сообщить её результат: отчёты - событием ReconciliationFinish, остальное - OperationChanged
        /// </summary>
        private void Execute(bool isReport, Guid? commandId, eCommandType command, params object[] arguments)
        {
            Task.Factory.StartNew(() =>
            {
                var result = RunUtility(command, arguments);
                Logger.Debug($"Sending event '{result.Event}', bpo = {result.TransactionInfo}{(!commandId.HasValue ? "" : $"\t[{commandId.Value}]")}");
                var handler = isReport ? ReconciliationFinish : OperationChanged;
                handler?.Invoke(this, new BankProcessingEventArgs(result.Event, result.TransactionInfo, commandId));
            });
        }

        /// <summary>
        /// Запустить утилиту (путь из Settings.ConnectionFilePath, иначе рядом с программой) и прочитать записанный ею результат
        /// </summary>
        private Result RunUtility(eCommandType command, params object[] arguments)
        {
            lock (_operationLock)
                try
                {
                    InProgress = true;
                    var utilityPath = (string.IsNullOrEmpty(Settings.ConnectionFilePath) ? UtilityFileName : Settings.ConnectionFilePath).GetFullPath();
                    var workingDirectory = Path.GetDirectoryName(utilityPath);
                    var resultPath = Path.Combine(workingDirectory, ResultFileName);
                    File.Delete(resultPath);

                    var commandLine = string.Join(" ", new object[] { (int)command }.Concat(arguments).Select(x => $"\"{x}\""));
                    Logger.Debug($"Start: {utilityPath} {commandLine}");
                    using (var process = Process.Start(new ProcessStartInfo(utilityPath, commandLine) { WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true }))
                    {
                        if (!process.WaitForExit(UtilityTimeout))
                        {
                            process.Kill();
                            throw new TimeoutException("Превышено время ожидания утилиты PBF");
                        }
                    }
                    return File.ReadAllText(resultPath).JsonToObject<Result>(false, false, false)
                           ?? throw new InvalidDataException($"Файл результата {resultPath} не читается");
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, $"Request: {command}");
                    ++ErrorsCount;
                    return new Result(command, eBankProcessingOperationEvents.AcquiringResultFailed, new BankTransactionInfo { Error = $"Нет результата утилиты PBF: {ex.Message}" });
                }
                finally { InProgress = false; }
        }
    }
}
