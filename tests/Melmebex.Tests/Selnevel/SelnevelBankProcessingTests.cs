using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melmebex.BankProcessing.Selnevel;
using Melmebex.BankProcessing.Selnevel.Communication;
using Melmebex.BankProcessing.Selnevel.Communication.BER;
using Melmebex.BankProcessing.Selnevel.Communication.Protocol;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.BankProcessing;
using SelnevelTerminal;
using Xunit;

namespace Melmebex.Tests.Selnevel
{
    /// <summary>
    /// Драйвер Selnevel так, как его ведёт бизнес-логика (Init(true, настройки с IP/Port), затем IBankProcessing), против стенда терминала
    /// </summary>
    public class SelnevelBankProcessingTests : IDisposable
    {
        private const int NotListeningPort = 22399;
        private static int s_port = 22300;
        private readonly Terminal _terminal;
        private readonly IBankProcessing _device = new SelnevelBankProcessing();
        private readonly BlockingCollection<(string Event, BankProcessingEventArgs Args)> _events = new BlockingCollection<(string, BankProcessingEventArgs)>();
        private readonly Guid _commandId = Guid.NewGuid();

        public SelnevelBankProcessingTests()
        {
            int port = Interlocked.Increment(ref s_port);
            _terminal = new Terminal(port, 1000m);
            _device.OperationChanged += (s, e) => _events.Add((nameof(_device.OperationChanged), e));
            _device.ReconciliationFinish += (s, e) => _events.Add((nameof(_device.ReconciliationFinish), e));
            Assert.True(Init(port).Result);
        }

        public void Dispose()
        {
            _device.Dispose();
            _terminal.Dispose();
        }

        private PollDeviceInfo Init(int port) =>
            _device.Init(true, new BankProcessingSettings { ConnectionType = eConnectionType.TCP, IP = "127.0.0.1", Port = port }.ToJson(false, false, false, true));

        /// <summary>
        /// Итоговое событие операции; промежуточные статусы приходят до него без идентификатора команды
        /// </summary>
        private BankProcessingEventArgs Result(string eventName, eBankProcessingOperationEvents expected, bool statuses = true)
        {
            int logMessages = 0;
            while (_events.TryTake(out var item, 10000))
            {
                if (item.Args.CommandId == null)
                {
                    Assert.Equal(eBankProcessingOperationEvents.LogMessage, item.Args.OperationEvent);
                    Assert.StartsWith("Статус операции: ", item.Args.TransactionInfo.ResponseText);
                    logMessages++;
                    continue;
                }

                Assert.Equal(eventName, item.Event);
                Assert.Equal(_commandId, item.Args.CommandId);
                Assert.Equal(expected, item.Args.OperationEvent);
                Assert.Equal(statuses, logMessages > 0);
                Assert.Equal(expected == default(eBankProcessingOperationEvents), !string.IsNullOrEmpty(item.Args.TransactionInfo.Error));
                return item.Args;
            }
            throw new TimeoutException("Нет результата операции");
        }

        private BankTransactionInfo Sale(int amount)
        {
            _device.Sale(new CardPayInfo(_commandId, amount, ePosPayType.Sale));
            return Result(nameof(_device.OperationChanged), eBankProcessingOperationEvents.Success).TransactionInfo;
        }

        [Fact]
        public void Ping_tests_the_connection_with_the_terminal()
        {
            Assert.Equal(eDeviceStatus.Ok, _device.State);
            Assert.True(_device.Ping(true).Result);
            Assert.Equal(eDeviceStatus.Ok, _device.State);
            Assert.Empty(_events);
        }

        [Fact]
        public void Sale_is_approved_with_the_terminal_data_and_a_slip()
        {
            var sale = Sale(12345);

            Assert.Equal(123.45m, sale.Amount);
            Assert.Matches(@"^\d{12}$", sale.RRN);
            Assert.Matches(@"^\d{6}$", sale.AuthCode);
            Assert.Equal(1, sale.ReceiptNumber);
            Assert.Equal("00", sale.ResponseCode);
            Assert.Equal(_terminal.TerminalNumber, sale.TerminalNo);
            Assert.Equal("220070******4417", sale.CardNo);
            Assert.Equal(DateTime.Today, sale.DateTime.Date);
            Assert.Contains("ОПЛАТА", sale.Slip);
            Assert.Contains("СУММА: 123.45 RUB", sale.Slip);
            Assert.Contains("RRN: " + sale.RRN, sale.Slip);
            Assert.EndsWith("ОДОБРЕНО" + Environment.NewLine, sale.Slip);
        }

        [Fact]
        public void Sale_declined_by_the_terminal_is_a_failure_with_the_result_description()
        {
            _device.Sale(new CardPayInfo(_commandId, 100001, ePosPayType.Sale));

            var e = Result(nameof(_device.OperationChanged), eBankProcessingOperationEvents.Error).TransactionInfo;
            Assert.Equal("Слишком большая сумма", e.Error);
            Assert.Equal(1000.01m, e.Amount);
            Assert.Null(e.RRN);
            Assert.Contains("ОТКАЗ", e.Slip);
        }

        [Fact]
        public void Cancel_names_the_sale_by_its_RRN_and_auth_code()
        {
            var sale = Sale(20000);
            _device.Cancel(new CancelCardPayInfo { Amount = 20000, InitialAmount = 20000, RRN = sale.RRN, AuthorizationCode = sale.AuthCode, CommandId = _commandId });

            var cancel = Result(nameof(_device.OperationChanged), eBankProcessingOperationEvents.Success).TransactionInfo;
            Assert.Equal(200m, cancel.Amount);
            Assert.Equal(2, cancel.ReceiptNumber);
            Assert.Contains("ОТМЕНА", cancel.Slip);
            Assert.Contains("ОДОБРЕНО", cancel.Slip);
        }

        [Fact]
        public void Refund_names_the_sale_by_its_RRN_and_auth_code()
        {
            var sale = Sale(20000);
            _device.Refund(new CancelCardPayInfo { Amount = 5000, RRN = sale.RRN, AuthorizationCode = sale.AuthCode, CommandId = _commandId });

            var refund = Result(nameof(_device.OperationChanged), eBankProcessingOperationEvents.Success).TransactionInfo;
            Assert.Equal(50m, refund.Amount);
            Assert.NotEqual(sale.RRN, refund.RRN);
            Assert.Contains("ВОЗВРАТ", refund.Slip);
            Assert.Contains("СУММА: 50.00 RUB", refund.Slip);
        }

        [Theory]
        [InlineData(eAcquiringReportType.Reconciliation, "СВЕРКА ИТОГОВ")]
        [InlineData(eAcquiringReportType.ShortReport, "КРАТКИЙ ОТЧЕТ")]
        [InlineData(eAcquiringReportType.FullReport, "ПОЛНЫЙ ОТЧЕТ")]
        public void AcquiringReport_reports_the_batch(eAcquiringReportType type, string title)
        {
            var sale = Sale(12345);
            _device.AcquiringReport(type, _commandId);

            var report = Result(nameof(_device.ReconciliationFinish), eBankProcessingOperationEvents.ReconciliationOK).TransactionInfo;
            var lines = report.Slip.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(title, lines[2]);
            Assert.Contains("ОПЛАТА: 1 НА 123.45", lines);
            Assert.Equal(type == eAcquiringReportType.FullReport, report.Slip.Contains("RRN " + sale.RRN));
            Assert.Equal(_terminal.TerminalNumber, report.TerminalNo);
        }

        [Fact]
        public void Operation_with_amount_not_above_zero_fails_without_the_terminal()
        {
            _device.Sale(new CardPayInfo(_commandId, 0, ePosPayType.Sale));

            var e = Result(nameof(_device.OperationChanged), eBankProcessingOperationEvents.Error, false);
            Assert.StartsWith("Неверная сумма", e.TransactionInfo.Error);
        }

        [Fact]
        public void Terminal_not_listening_gives_a_failure_with_error()
        {
            var info = Init(NotListeningPort);
            Assert.False(info.Result);
            Assert.Equal("Нет связи с POS", info.Error);
            Assert.Equal(eDeviceStatus.Error, _device.State);

            _device.Sale(new CardPayInfo(_commandId, 100, ePosPayType.Sale));
            var e = Result(nameof(_device.OperationChanged), eBankProcessingOperationEvents.Error, false);
            Assert.Equal("Нет связи с POS", e.TransactionInfo.Error);
        }

        [Fact]
        public void Ber_container_with_a_long_value_reads_back()
        {
            var lines = Enumerable.Range(1, 12).Select(i => new BerTag((int)eTag.SlipLine, Encoding.UTF8.GetBytes("Строка слипа номер " + i))).ToArray();
            var main = new BerTag((int)eTag.MainTag,
                new BerTag((int)eTag.CommandClass, (byte)eCommandClass.PrintReceipt),
                new BerTag((int)eTag.SlipTLV, lines),
                new BerTag((int)eTag.RRN, "123456789012"));

            var slip = main.InnerTags[1];
            Assert.Equal(new byte[] { 0x3F, 0x74, 0x82 }, slip.TagBytes.Take(3));
            Assert.True(slip.BytesData.Length > 255);

            var read = Assert.Single(Helper.ReadTags(main.TagBytes, 0, main.TagBytes.Length));
            var message = new Message(read.InnerTags);
            Assert.Equal(eTag.MainTag, read.Tag);
            Assert.Equal(lines.Select(l => l.AsUTF8), message.AllTags.Where(t => t.Tag == eTag.SlipLine).Select(t => t.AsUTF8));
            Assert.Equal("123456789012", message.GetTag(eTag.RRN).AsASCII);
        }

        [Fact]
        public async Task Transport_answers_a_damaged_frame_with_NAK_and_takes_the_repeat()
        {
            int port = Interlocked.Increment(ref s_port);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                using (var client = new TcpClient("127.0.0.1", port))
                using (var server = listener.AcceptTcpClient())
                {
                    var session = new TransportSession(client.GetStream());
                    var received = Task.Run(() => session.Receive());
                    var stream = server.GetStream();
                    byte[] frame = { 0x82, 0x00, 0x00, 0x00, 0x03, 0x01, 0x02, 0x03, 0x82 ^ 0x03 ^ 0x01 ^ 0x02 ^ 0x03 };
                    byte[] answer = new byte[6];

                    frame[frame.Length - 1] ^= 0xFF;
                    stream.Write(frame, 0, frame.Length);
                    Assert.Equal(6, stream.Read(answer, 0, 6));
                    Assert.Equal(new byte[] { 0x84, 0x00, 0x00, 0x00, 0x00, 0x84 }, answer);

                    frame[frame.Length - 1] ^= 0xFF;
                    stream.Write(frame, 0, frame.Length);
                    Assert.Equal(6, stream.Read(answer, 0, 6));
                    Assert.Equal(new byte[] { 0x83, 0x00, 0x00, 0x00, 0x00, 0x83 }, answer);
                    Assert.Equal(new byte[] { 1, 2, 3 }, await received);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
