using System;
using System.Collections.Concurrent;
using System.IO;
using Melmebex.BankProcessing.InPas;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices.BankProcessing;
using Xunit;

namespace Melmebex.Tests.InPas
{
    /// <summary>
    /// Драйвер ИнПас так, как его ведёт бизнес-логика (Init(true, настройки), затем IBankProcessing), против стенда DualConnector
    /// </summary>
    public class InPasDualConnectorTests : IDisposable
    {
        private const string TerminalId = "10000001";
        private readonly BlockingCollection<(string Event, BankProcessingEventArgs Args)> _events = new BlockingCollection<(string, BankProcessingEventArgs)>();
        private readonly IBankProcessing _device;

        public InPasDualConnectorTests() => _device = Create(TerminalId);

        public void Dispose() => _device.Dispose();

        private IBankProcessing Create(string terminalId)
        {
            IBankProcessing device = new InPasWebDualConnector();
            Assert.True(device.Init(true, new BankProcessingSettings { TerminalId = terminalId }.ToJson(false, false, false, true)).Result);
            device.OperationChanged += (s, e) => _events.Add((nameof(device.OperationChanged), e));
            device.ReconciliationFinish += (s, e) => _events.Add((nameof(device.ReconciliationFinish), e));
            return device;
        }

        /// <summary>Единственное событие команды: после него драйвер не шлёт ничего</summary>
        private BankProcessingEventArgs Result(Guid commandId, string eventName, eBankProcessingOperationEvents operationEvent, int timeoutMs = 10000)
        {
            Assert.True(_events.TryTake(out var e, timeoutMs), "нет события");
            Assert.Equal((eventName, operationEvent, commandId), (e.Event, e.Args.OperationEvent, e.Args.CommandId.Value));
            Assert.False(_events.TryTake(out var extra, 500), $"лишнее событие {extra.Args?.OperationEvent}: {extra.Args?.TransactionInfo?.Error}");
            return e.Args;
        }

        private BankTransactionInfo Sale(int amount)
        {
            var commandId = Guid.NewGuid();
            _device.Sale(new CardPayInfo(commandId, amount, ePosPayType.Sale));
            return Result(commandId, nameof(_device.OperationChanged), eBankProcessingOperationEvents.Confirmation).TransactionInfo;
        }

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
            var sale = Sale(12345);

            Assert.True(string.IsNullOrEmpty(sale.Error), sale.Error);
            Assert.Equal(123.45m, sale.Amount);
            Assert.Matches(@"^\d{12}$", sale.RRN);
            Assert.Matches(@"^[0-9A-F]{6}$", sale.AuthCode);
            Assert.True(sale.ReceiptNumber > 0);
            Assert.Equal(TerminalId, sale.TerminalNo);
            Assert.Contains("СУММА: 123.45 РУБ", sale.Slip);
            Assert.Contains("RRN: " + sale.RRN, sale.Slip);
            Assert.DoesNotContain("CDATA", sale.Slip);
        }

        [Fact]
        public void SaleAboveTheFundsOnTheCardIsDeclined()
        {
            var commandId = Guid.NewGuid();
            _device.Sale(new CardPayInfo(commandId, 1000000000, ePosPayType.Sale));

            var e = Result(commandId, nameof(_device.OperationChanged), eBankProcessingOperationEvents.OperationError);
            Assert.Equal(("НЕДОСТАТОЧНО СРЕДСТВ", "51"), (e.TransactionInfo.Error, e.TransactionInfo.ResponseCode));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(false, false)]
        [InlineData(true, true)]
        [InlineData(true, false)]
        public void CancelAndRefundByRrnNeedASaleOfTheBatch(bool refund, bool ofThisSale)
        {
            var sale = Sale(5000);
            var commandId = Guid.NewGuid();
            var info = new CancelCardPayInfo { Amount = 2000, InitialAmount = 5000, RRN = ofThisSale ? sale.RRN : "000000000000", Type = ePosPayType.Refund, CommandId = commandId };
            if (refund) _device.Refund(info);
            else
            {
                info.AuthorizationCode = ofThisSale ? sale.AuthCode : "000000";
                _device.Cancel(info);
            }

            var e = Result(commandId, nameof(_device.OperationChanged), ofThisSale ? eBankProcessingOperationEvents.FullOperationFinished : eBankProcessingOperationEvents.OperationError);
            if (ofThisSale)
            {
                Assert.Equal(20m, e.TransactionInfo.Amount);
                Assert.Contains(refund ? "ВОЗВРАТ" : "ОТМЕНА", e.TransactionInfo.Slip);
                Assert.Contains("СУММА: 20.00 РУБ", e.TransactionInfo.Slip);
            }
            else Assert.Equal("ОПЕРАЦИЯ НЕ НАЙДЕНА", e.TransactionInfo.Error);
        }

        [Fact]
        public void AcquiringReportsCountTheBatch()
        {
            string Report(eAcquiringReportType type)
            {
                var commandId = Guid.NewGuid();
                _device.AcquiringReport(type, commandId);
                return Result(commandId, nameof(_device.ReconciliationFinish), eBankProcessingOperationEvents.FullOperationFinished).TransactionInfo.Slip;
            }

            Report(eAcquiringReportType.TotalForTheDay);
            Sale(1000);
            Sale(250);

            var current = Report(eAcquiringReportType.CurrentReport);
            var closing = Report(eAcquiringReportType.TotalForTheDay);
            var closed = Report(eAcquiringReportType.ClosedShiftReport);

            Assert.Contains("ОТЧЕТ ПО ТЕКУЩЕЙ СМЕНЕ", current);
            Assert.Contains("СВЕРКА ИТОГОВ", closing);
            Assert.Contains("ОТЧЕТ ПО ЗАКРЫТОЙ СМЕНЕ", closed);
            Assert.All(new[] { current, closing, closed }, slip => Assert.Contains("ОПЛАТА: 2 НА 12.50 РУБ", slip));
            Assert.Contains("ОПЛАТА: 0 НА 0.00 РУБ", Report(eAcquiringReportType.CurrentReport));
        }

        [Fact]
        public void ExchangeWithATerminalThatDoesNotAnswerTimesOut()
        {
            using (var device = Create("99999999"))
            {
                var commandId = Guid.NewGuid();
                device.Sale(new CardPayInfo(commandId, 100, ePosPayType.Sale));

                var e = Result(commandId, nameof(_device.OperationChanged), eBankProcessingOperationEvents.OperationError, 30000);
                Assert.Equal("Инициализация БПА завершилась с ошибкой (13): Превышено время ожидания ответа от терминала", e.TransactionInfo.Error);
            }
        }
    }
}
