using System;
using System.IO;
using Melmebex.BankProcessing.Sberbank;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.BankProcessing;
using Xunit;

namespace Melmebex.Tests.Sberbank
{
    /// <summary>
    /// Драйвер терминала Сбербанк так, как его ведёт бизнес-логика, с библиотекой-заменой stubs/SberbankNative,
    /// загруженной собственным загрузчиком драйвера через прослойку kernel32 (stubs/Kernel32Shim).
    /// Папка вывода тестов - папка заменителя: в ней библиотека и EndpointData.txt с её именем
    /// </summary>
    public class SberbankProcessingTests : BankProcessingDriverTests
    {
        private static readonly string LibraryFolder = AppDomain.CurrentDomain.BaseDirectory;

        private IBankProcessing Create(bool lastConnectionStatus = false, string folder = null) =>
            Create(new SberbankProcessing(), new BankProcessingSettings { ConnectionFilePath = Path.Combine(folder ?? LibraryFolder, "ComSettings.ini"), LastConnectionStatus = lastConnectionStatus },
                folder == null);

        public override void Dispose()
        {
            // терминал освобождается через секунду после события: проверка связи дожидается его,
            // иначе клиент освободил бы семафор операции раньше, чем она его отпустит
            Device?.Ping();
            base.Dispose();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Ping_reads_the_terminal_state_whatever_the_last_connection_status(bool lastConnectionStatus)
        {
            var device = Create(lastConnectionStatus);

            Assert.True(device.Ping(true).Result);
            Assert.Equal(eDeviceStatus.Online, device.State);
            // терминал, уже подключавшийся раньше, выполняет и операции
            Assert.Equal("00951753", Pay(100).TerminalNo);
        }

        [Fact]
        public void Sale_is_approved_with_the_transaction_data_and_the_whole_slip()
        {
            Create();
            var info = Pay(12345);
            Assert.Equal(123.45m, info.Amount);
            Assert.Equal("0", info.ResponseCode);
            Assert.Equal("APPROVED", info.ResponseText);
            Assert.Equal("220070******4481", info.CardNo);
            Assert.Matches(@"^\d{12}$", info.RRN);
            Assert.Matches(@"^\d{6}$", info.AuthCode);
            Assert.True(info.ReceiptNumber > 0);
            Assert.InRange(info.DateTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.StartsWith("СБЕРБАНК\nОПЛАТА\nТерминал: 00951753\n", info.Slip);
            Assert.Contains("Сумма: 123.45 руб.\nКод авторизации: " + info.AuthCode + "\nRRN: " + info.RRN + "\nОДОБРЕНО", info.Slip);
        }

        [Fact]
        public void Sale_above_the_card_funds_is_declined_with_an_error()
        {
            Create();
            var info = Pay(900000000, false);

            Assert.Equal("NO FUNDS (код 51)", info.Error);
            Assert.Equal("51", info.ResponseCode);
            Assert.Contains("ОТКАЗ: NO FUNDS", info.Slip);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Cancel_and_refund_by_RRN_return_the_payment(bool refund)
        {
            var device = Create();
            var sale = Pay(5000);
            var info = new CancelCardPayInfo { Amount = refund ? 2000 : 5000, InitialAmount = 5000, RRN = sale.RRN, Type = ePosPayType.Sale, CommandId = _commandId };
            if (refund) device.Refund(info); else device.Cancel(info);

            var returned = Next(nameof(device.OperationChanged), true);
            Assert.Equal(sale.RRN, returned.RRN);
            Assert.Equal(sale.AuthCode, returned.AuthCode);
            Assert.Equal(refund ? 20m : 50m, returned.Amount);
            Assert.Contains("ВОЗВРАТ", returned.Slip);
            Assert.Contains("ОДОБРЕНО", returned.Slip);
        }

        [Theory]
        [InlineData("000000000000", 100, "NO ORIGINAL (код 25)")]
        [InlineData("", 5001, "WRONG AMOUNT (код 13)")]
        public void Refund_without_a_payment_to_return_fails_with_an_error(string rrn, int amount, string error)
        {
            var device = Create();
            var sale = Pay(5000);
            device.Refund(new CancelCardPayInfo { Amount = amount, RRN = rrn == "" ? sale.RRN : rrn, Type = ePosPayType.Sale, CommandId = _commandId });

            var info = Next(nameof(device.OperationChanged), false);
            Assert.Equal(error, info.Error);
            Assert.Contains("ОТКАЗ", info.Slip);
        }

        [Theory]
        [InlineData(eAcquiringReportType.Short, "КРАТКИЙ ОТЧЕТ")]
        [InlineData(eAcquiringReportType.Cash, "КРАТКИЙ ОТЧЕТ")]
        [InlineData(eAcquiringReportType.CashAndCards, "ПОЛНЫЙ ОТЧЕТ")]
        [InlineData(eAcquiringReportType.Full, "СВЕРКА ИТОГОВ")]
        public void AcquiringReport_gives_the_batch_slip(eAcquiringReportType type, string header)
        {
            var device = Create();
            var sale = Pay(700);
            device.AcquiringReport(type, _commandId);

            var info = Next(nameof(device.ReconciliationFinish), true);
            Assert.StartsWith("СБЕРБАНК\n" + header + "\nТерминал: 00951753\n", info.Slip);
            Assert.Matches(@"Оплаты: [1-9]\d* на \d+\.\d\d руб\.", info.Slip);
            Assert.Equal(type == eAcquiringReportType.CashAndCards, info.Slip.Contains(sale.RRN + " 7.00"));
            if (type != eAcquiringReportType.Full)
                return;

            // сверка итогов закрывает пакет
            device.AcquiringReport(eAcquiringReportType.Short, _commandId);
            Assert.Contains("Оплаты: 0 на 0.00 руб.", Next(nameof(device.ReconciliationFinish), true).Slip);
        }

        [Theory]
        [InlineData("missing.so")]
        [InlineData(null)]
        public void Missing_library_fails_every_job_with_an_error(string endpointData)
        {
            var folder = Path.Combine(Path.GetTempPath(), "sberbank-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                if (endpointData != null)
                    File.WriteAllText(Path.Combine(folder, "EndpointData.txt"), endpointData);
                var device = Create(folder: folder);

                Assert.False(device.Ping(true).Result);
                Assert.Equal("OperationChangedError: устройство эквайринга отключено", Pay(100, false).Error);
                device.AcquiringReport(eAcquiringReportType.Short, _commandId);
                Next(nameof(device.ReconciliationFinish), false);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
