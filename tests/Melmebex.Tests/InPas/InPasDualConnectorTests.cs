using System.IO;
using Melmebex.BankProcessing.InPas;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Tests.BankProcessing;
using Xunit;

namespace Melmebex.Tests.InPas
{
    /// <summary>
    /// Драйвер ИнПас против стенда DualConnector: терминал 10000001 в процессе тестов, одна смена на все тесты
    /// </summary>
    public class InPasDualConnectorTests : BankDriverTests
    {
        private const string TerminalId = "10000001";
        protected override eBankProcessingOperationEvents Approved => eBankProcessingOperationEvents.Confirmation;
        protected override eBankProcessingOperationEvents Done => eBankProcessingOperationEvents.FullOperationFinished;
        protected override eBankProcessingOperationEvents Failed => eBankProcessingOperationEvents.OperationError;

        public InPasDualConnectorTests() => Create(new InPasWebDualConnector(), new BankProcessingSettings { TerminalId = TerminalId });

        [Fact]
        public void PingLearnsTheTerminalIdAndSavesIt()
        {
            SettingsDataManager.Settings.BankProcessingSettings = null;
            SettingsDataManager.SaveSettings();
            using (var device = new InPasWebDualConnector())
            {
                Assert.True(device.Init(true, "{}").Result);

                Assert.Equal((eDeviceStatus.Ok, TerminalId, "Терминал №" + TerminalId), (device.State, device.Settings.TerminalId, device.SerialNumber));
                Assert.Equal(TerminalId, SettingsDataManager.Settings.BankProcessingSettings.TerminalId);
                var saved = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), Consts.SETTINGS_FILE_NAME));
                Assert.Contains($"\"TerminalId\": \"{TerminalId}\"", saved);
            }
        }

        [Fact]
        public void SaleIsAuthorisedAndCompletedWithTheTerminalsData()
        {
            var sale = Sale(12345, Approved).TransactionInfo;

            Assert.True(string.IsNullOrEmpty(sale.Error), sale.Error);
            Assert.Equal((123.45m, TerminalId), (sale.Amount, sale.TerminalNo));
            Assert.Matches(@"^\d{12}$", sale.RRN);
            Assert.Matches(@"^[0-9A-F]{6}$", sale.AuthCode);
            Assert.True(sale.ReceiptNumber > 0);
            Assert.Contains($"СУММА: 123.45 РУБ\r\nКАРТА: 4276********1234\r\nRRN: {sale.RRN}\r\nКОД АВТОРИЗАЦИИ: {sale.AuthCode}", sale.Slip);
            Assert.DoesNotContain("CDATA", sale.Slip);
        }

        [Fact]
        public void AcquiringReportsCountTheBatch()
        {
            Report(eAcquiringReportType.TotalForTheDay, Done);
            Sale(1000, Approved);
            Sale(250, Approved);

            var current = Report(eAcquiringReportType.CurrentReport, Done);
            var closing = Report(eAcquiringReportType.TotalForTheDay, Done);
            var closed = Report(eAcquiringReportType.ClosedShiftReport, Done);

            Assert.Contains("ОТЧЕТ ПО ТЕКУЩЕЙ СМЕНЕ", current);
            Assert.Contains("СВЕРКА ИТОГОВ", closing);
            Assert.Contains("ОТЧЕТ ПО ЗАКРЫТОЙ СМЕНЕ", closed);
            Assert.All(new[] { current, closing, closed }, slip => Assert.Contains("ОПЛАТА: 2 НА 12.50 РУБ", slip));
            Assert.Contains("ОПЛАТА: 0 НА 0.00 РУБ", Report(eAcquiringReportType.CurrentReport, Done));
        }

        [Fact]
        public void ExchangeWithATerminalThatDoesNotAnswerTimesOut()
        {
            Device.Dispose();
            Create(new InPasWebDualConnector(), new BankProcessingSettings { TerminalId = "99999999" });

            var e = Sale(100, Failed);

            Assert.Equal("Инициализация БПА завершилась с ошибкой (13): Превышено время ожидания ответа от терминала", e.TransactionInfo.Error);
        }
    }
}
