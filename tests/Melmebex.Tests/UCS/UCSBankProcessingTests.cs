using System;
using System.IO;
using System.Threading;
using Melmebex.BankProcessing.UCS;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.BankProcessing;
using Xunit;

namespace Melmebex.Tests.UCS
{
    /// <summary>
    /// Драйвер терминала UCS так, как его ведёт бизнес-логика, со стендом UCS_MA: каждый тест - свой терминал
    /// в своей папке (MacOS/software.ini с номером терминала и состоянием связи рядом с ConnectionFilePath)
    /// </summary>
    public class UCSBankProcessingTests : BankProcessingDriverTests
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ucs-" + Guid.NewGuid().ToString("N"));

        public UCSBankProcessingTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "MacOS"));
            SetLink(true);
        }

        public override void Dispose()
        {
            base.Dispose();
            Directory.Delete(_folder, true);
        }

        private void SetLink(bool up) =>
            File.WriteAllText(Path.Combine(_folder, "MacOS", "software.ini"), "TerminalID=00451278\nLink=" + (up ? "1" : "0") + "\n");

        private IBankProcessing Create(bool lastConnectionStatus = false, string terminalId = null) =>
            Create(new UCSBankProcessing(), new BankProcessingSettings { ConnectionFilePath = Path.Combine(_folder, "LOGS"), LastConnectionStatus = lastConnectionStatus, TerminalId = terminalId });

        // операция идёт, пока терминал не ответил; слип - строки терминала без их префикса
        protected override void Check((string Event, BankProcessingEventArgs Args, bool InProgress) item)
        {
            Assert.True(item.InProgress);
            Assert.StartsWith("UCS\nТерминал: 00451278\n", item.Args.TransactionInfo.Slip);
        }

        [Fact]
        public void Ping_reads_the_terminal_id_and_fails_while_the_link_is_down()
        {
            var device = Create();
            Assert.True(device.Ping(true).Result);
            Assert.Equal(eDeviceStatus.Online, device.State);

            SetLink(false);
            var ping = device.Ping(true);
            Assert.False(ping.Result);
            Assert.Equal("Ошибка 02: Нет связи с банком", ping.Error);
            Assert.Equal(eDeviceStatus.Off, device.State);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Sale_is_approved_with_the_transaction_data_and_the_slip(bool lastConnectionStatus)
        {
            // без номера терминала в настройках и без проверки связи в Init драйвер сначала входит в терминал
            Create(lastConnectionStatus);
            var info = Pay(12345, commandId: _commandId);

            Assert.Equal(("00", "ОДОБРЕНО", "1", 123.45m, "7701234567", "4000********0002"),
                (info.ResponseCode, info.ResponseText, info.OperationCode, info.Amount, info.MerchantCode, info.CardNo));
            Assert.Matches(@"^\d{12}$", info.RRN);
            Assert.Matches(@"^\d{6}$", info.AuthCode);
            Assert.Equal(DateTime.Today, info.DateTime);
            Assert.EndsWith("ОПЛАТА\nЧек: 0001\nКарта: 4000********0002\nСумма: 123.45 руб.\nКод ответа: 00\nКод авторизации: " + info.AuthCode +
                            "\nRRN: " + info.RRN + "\nОДОБРЕНО", info.Slip);
            Assert.True(SpinWait.SpinUntil(() => !Device.InProgress, 5000));
        }

        [Fact]
        public void Sale_above_the_card_funds_is_declined_with_an_error()
        {
            Create();
            var info = Pay(900000000, false);

            Assert.Equal("ОТКАЗ: НЕДОСТАТОЧНО СРЕДСТВ", info.Error);
            Assert.Equal("51", info.ResponseCode);
        }

        [Theory]
        [InlineData(false, 5000, "ОТМЕНА")]
        [InlineData(false, 2000, "ВОЗВРАТ")]
        [InlineData(true, 2000, "ВОЗВРАТ")]
        public void Cancel_and_refund_return_the_payment_named_by_its_RRN(bool refund, int amount, string header)
        {
            var device = Create();
            var sale = Pay(5000);
            var info = new CancelCardPayInfo { Amount = amount, InitialAmount = 5000, RRN = sale.RRN, Type = ePosPayType.Sale, CommandId = _commandId };
            if (refund) device.Refund(info); else device.Cancel(info);

            var returned = Next(nameof(device.OperationChanged), true);
            Assert.Equal((sale.RRN, sale.AuthCode, amount / 100m, "00"), (returned.RRN, returned.AuthCode, returned.Amount, returned.ResponseCode));
            Assert.Contains("\n" + header + "\n", returned.Slip);
        }

        [Theory]
        [InlineData("000000000000", 100, "ОТКАЗ: ОПЕРАЦИЯ НЕ НАЙДЕНА")]
        [InlineData("", 5001, "ОТКАЗ: НЕВЕРНАЯ СУММА")]
        public void Refund_without_a_payment_to_return_fails_with_an_error(string rrn, int amount, string error)
        {
            var device = Create();
            var sale = Pay(5000);
            device.Refund(new CancelCardPayInfo { Amount = amount, InitialAmount = 5000, RRN = rrn == "" ? sale.RRN : rrn, CommandId = _commandId });

            Assert.Equal(error, Next(nameof(device.OperationChanged), false).Error);
        }

        [Theory]
        [InlineData(eAcquiringReportType.Total, "ИТОГИ ДНЯ")]
        [InlineData(eAcquiringReportType.Detailed, "ЖУРНАЛ ОПЕРАЦИЙ")]
        [InlineData(eAcquiringReportType.Short, "КРАТКИЙ ОТЧЕТ")]
        public void AcquiringReport_gives_the_batch_slip(eAcquiringReportType type, string header)
        {
            var device = Create();
            var sale = Pay(700);
            device.AcquiringReport(type, _commandId);

            var info = Next(nameof(device.ReconciliationFinish), true);
            Assert.Contains("\n" + header + "\n", info.Slip);
            Assert.Contains("Оплаты: 1 на 7.00 руб.", info.Slip);
            Assert.Equal(7m, info.Amount);
            Assert.Equal(type == eAcquiringReportType.Detailed, info.Slip.Contains("0001 ОПЛАТА " + sale.RRN + " 7.00"));
            if (type != eAcquiringReportType.Total)
                return;

            // итоги дня закрывают пакет
            device.AcquiringReport(eAcquiringReportType.Short, _commandId);
            Assert.Contains("Оплаты: 0 на 0.00 руб.", Next(nameof(device.ReconciliationFinish), true).Slip);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("451278")]
        public void Link_down_fails_the_operation_with_an_error(string terminalId)
        {
            // без номера терминала ошибку даёт уже вход в терминал
            var device = Create(true, terminalId);
            SetLink(false);
            device.Sale(new CardPayInfo(_commandId, 100, ePosPayType.Sale));

            var item = Take(nameof(device.OperationChanged), _commandId);
            Assert.Equal((default(eBankProcessingOperationEvents), "!!!Проверьте связь с эквайрингом!!!"), (item.Args.OperationEvent, item.Args.TransactionInfo.Error));
        }
    }
}
