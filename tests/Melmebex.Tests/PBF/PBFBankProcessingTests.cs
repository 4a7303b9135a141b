using System;
using System.Diagnostics;
using System.IO;
using Melmebex.BankProcessing.PBF;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Tests.BankProcessing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmebex.Tests.PBF
{
    /// <summary>
    /// Драйвер PBF: каждая операция запускает утилиту PBF.Utility под Mono против стенда POSConnector (терминал 20000001).
    /// Каждый тест начинает со свежего терминала
    /// </summary>
    public class PBFBankProcessingTests : BankDriverTests
    {
        private const string TerminalId = "20000001";
        protected override eBankProcessingOperationEvents Approved => eBankProcessingOperationEvents.AcquiringResultOk;
        protected override eBankProcessingOperationEvents Done => eBankProcessingOperationEvents.AcquiringResultSuccess;
        protected override eBankProcessingOperationEvents Failed => eBankProcessingOperationEvents.AcquiringResultFailed;
        private static readonly string Directory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string ResultFile = Path.Combine(Directory, "PBF_Result.json");
        private static readonly string TerminalStateFile = Path.Combine(Directory, "POSConnector.state.json");

        public PBFBankProcessingTests()
        {
            File.Delete(TerminalStateFile);
            Create(new PBF_BankProcessing(), new BankProcessingSettings { TerminalId = TerminalId, ConnectionFilePath = Path.Combine(Directory, "PBF.Utility.exe") });
        }

        public override void Dispose()
        {
            base.Dispose();
            File.Delete(TerminalStateFile);
            File.Delete(ResultFile);
        }

        private static (int ExitCode, string Output) RunUtilityAlone(string arguments)
        {
            var startInfo = new ProcessStartInfo("mono", "PBF.Utility.exe " + arguments) { WorkingDirectory = Directory, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void PingRunsTheUtilityOnTheTerminal()
        {
            Assert.True(Device.Ping(true).Result);
            Assert.Equal((eDeviceStatus.Ok, "Терминал №" + TerminalId), (Device.State, Device.SerialNumber));
        }

        [Fact]
        public void SaleIsApprovedWithTheTerminalsData()
        {
            var sale = Sale(10000, Approved).TransactionInfo;

            Assert.True(string.IsNullOrEmpty(sale.Error), sale.Error);
            Assert.Equal((100m, TerminalId, "220220******4321", 1L), (sale.Amount, sale.TerminalNo, sale.CardNo, sale.ReceiptNumber));
            Assert.Matches(@"^\d{12}$", sale.RRN);
            Assert.Matches(@"^\d{6}$", sale.AuthCode);
            Assert.Contains($"СУММА 100.00 РУБ.\nКАРТА 220220******4321\nRRN {sale.RRN}\nКОД АВТ. {sale.AuthCode}", sale.Slip);
            Assert.EndsWith("ОДОБРЕНО", sale.Slip);
        }

        [Fact]
        public void AcquiringReportsCountTheShift()
        {
            var first = Sale(1000, Approved).TransactionInfo;
            Sale(250, Approved);

            var shortReport = Report(eAcquiringReportType.ShortReport, Done);
            var fullReport = Report(eAcquiringReportType.FullReport, Done);
            var reconciliation = Report(eAcquiringReportType.Reconciliation, Done);

            Assert.Contains("КРАТКИЙ ОТЧЕТ", shortReport);
            Assert.Contains("ПОЛНЫЙ ОТЧЕТ", fullReport);
            Assert.Contains($"ОПЛАТА ЧЕК 1 RRN {first.RRN} 10.00", fullReport);
            Assert.Contains("СВЕРКА ИТОГОВ", reconciliation);
            Assert.All(new[] { shortReport, fullReport, reconciliation }, slip => Assert.Contains("ОПЛАТА: 2 / 12.50", slip));
            Assert.Contains("ОПЛАТА: 0 / 0.00", Report(eAcquiringReportType.ShortReport, Done));
        }

        [Fact]
        public void MissingUtilityGivesAFailureWithError()
        {
            Device.Dispose();
            Create(new PBF_BankProcessing(), new BankProcessingSettings { ConnectionFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "PBF.Utility.exe") }, false);
            Assert.Equal(eDeviceStatus.Error, Device.State);

            var e = Sale(100, Failed);

            Assert.StartsWith("Нет результата утилиты PBF: ", e.TransactionInfo.Error);
        }

        [Fact]
        public void UtilityAloneWritesTheResultOfTheOperationItRan()
        {
            var nlogConfig = Path.Combine(Directory, "PBF.Utility.exe.nlog");
            File.WriteAllText(nlogConfig, "<nlog><targets><target name=\"console\" type=\"Console\" layout=\"${message}\" /></targets>" +
                                          "<rules><logger name=\"*\" minlevel=\"Debug\" writeTo=\"console\" /></rules></nlog>");
            try
            {
                // без номера терминала утилита сначала выполняет Ping
                var (exitCode, output) = RunUtilityAlone("2 10000");

                Assert.Equal(0, exitCode);
                var result = JObject.Parse(File.ReadAllText(ResultFile));
                Assert.Equal(("Pay", "AcquiringResultOk", 100m), ((string)result["Operation"], (string)result["Event"], (decimal)result["TransactionInfo"]["Amount"]));
                Assert.Contains("Sale success", output);
            }
            finally
            {
                File.Delete(nlogConfig);
            }
        }

        [Theory]
        [InlineData("", 1)]
        [InlineData("2", 1)]
        [InlineData("9", 2)]
        [InlineData("2 100,50", 2)]
        public void UtilityRejectsWrongArgumentsWithItsExitCodes(string arguments, int exitCode)
        {
            File.Delete(ResultFile);
            Assert.Equal(exitCode, RunUtilityAlone(arguments).ExitCode);
            Assert.False(File.Exists(ResultFile));
        }
    }
}
