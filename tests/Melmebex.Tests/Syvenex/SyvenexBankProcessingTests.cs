using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Melmebex.BankProcessing.Syvenex;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.BankProcessing;
using Xunit;

namespace Melmebex.Tests.Syvenex
{
    /// <summary>
    /// Драйвер Ingenico (Syvenex) так, как его ведёт бизнес-логика (Init(true, json настроек), затем IBankProcessing),
    /// против стенда терминала на псевдотерминале: ссылка COMn в рабочем каталоге ведёт на его последовательный конец
    /// </summary>
    public class SyvenexBankProcessingTests : IDisposable
    {
        private readonly List<Process> _terminals = new List<Process>();
        private readonly BlockingCollection<(string Event, BankProcessingEventArgs Args)> _events = new BlockingCollection<(string, BankProcessingEventArgs)>();
        private readonly BlockingCollection<string> _displays = new BlockingCollection<string>();
        private IngenicoSyvenexBankProcessing _device;

        public void Dispose()
        {
            _device?.Dispose();
            foreach (var terminal in _terminals)
            {
                if (!terminal.HasExited)
                    terminal.Kill();
                terminal.WaitForExit();
                terminal.Dispose();
            }
            File.Delete(nameof(eCOMPort.COM7));
            File.Delete(nameof(eCOMPort.COM8));
        }

        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        private void StartTerminal(eCOMPort port, string arguments = "")
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyvenexTerminal.exe");
            var terminal = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            _terminals.Add(terminal);
            File.Delete(port.ToString());
            Assert.Equal(0, symlink(terminal.StandardOutput.ReadLine(), port.ToString()));
        }

        private IBankProcessing Init(BankProcessingSettings settings, bool result = true)
        {
            _device?.Dispose();
            _device = new IngenicoSyvenexBankProcessing();
            _device.OperationChanged += (s, e) =>
            {
                if (e.OperationEvent == eBankProcessingOperationEvents.LogMessage)
                    _displays.Add(e.TransactionInfo.ResponseText);
                else
                    _events.Add((nameof(_device.OperationChanged), e));
            };
            _device.ReconciliationFinish += (s, e) => _events.Add((nameof(_device.ReconciliationFinish), e));
            Assert.Equal(result, _device.Init(true, settings.ToJson(false, false, false, true)).Result);
            return _device;
        }

        private IBankProcessing Start(BankProcessingSettings settings = null)
        {
            StartTerminal(eCOMPort.COM7);
            return Init(settings ?? new BankProcessingSettings { SerialPort = eCOMPort.COM7 });
        }

        private (string Event, BankProcessingEventArgs Args) Take()
        {
            Assert.True(_events.TryTake(out var e, 40000), "нет события");
            return e;
        }

        private BankTransactionInfo Next(string eventName, Guid commandId, eBankProcessingOperationEvents operationEvent)
        {
            var e = Take();
            Assert.Equal((eventName, commandId, operationEvent), (e.Event, e.Args.CommandId, e.Args.OperationEvent));
            return e.Args.TransactionInfo;
        }

        private BankTransactionInfo Sale(IBankProcessing device, int amount)
        {
            var id = Guid.NewGuid();
            device.Sale(new CardPayInfo(id, amount, ePosPayType.Sale));
            return Next(nameof(device.OperationChanged), id, eBankProcessingOperationEvents.Success);
        }

        [Fact]
        public void Ping_reads_the_terminal_and_saves_its_result_as_the_connection_status()
        {
            SettingsDataManager.Settings.BankProcessingSettings = null;
            var device = Start();

            Assert.True(device.Ping(true).Result);
            Assert.Equal(eDeviceStatus.Ready, device.State);
            Assert.Equal("SerialNumber-10293847", _device.SerialNumber);
            Assert.True(device.Settings.LastConnectionStatus);
            Assert.True(SettingsDataManager.Settings.BankProcessingSettings.LastConnectionStatus);
        }

        [Fact]
        public void Sale_approved_carries_the_terminal_transaction_and_slip()
        {
            var device = Start();

            var t = Sale(device, 12345);

            Assert.Equal((string.Empty, 123.45m, "00", "ОДОБРЕНО", "10293847", "780000123456", "427638******1234", 1L),
                (t.Error, t.Amount, t.ResponseCode, t.ResponseText, t.TerminalNo, t.MerchantCode, t.CardNo, t.ReceiptNumber));
            Assert.Matches(@"^\d{12}$", t.RRN);
            Assert.Matches(@"^\d{6}$", t.AuthCode);
            Assert.Equal(DateTime.Today, t.DateTime.Date);
            Assert.Contains("Сумма: 123.45 RUB", t.Slip);
            Assert.Contains("RRN: " + t.RRN, t.Slip);
            Assert.Contains("ПРИЛОЖИТЕ КАРТУ", _displays);
        }

        [Fact]
        public void Sale_declined_by_the_terminal_is_a_failure_with_error_and_slip()
        {
            var device = Start();
            var id = Guid.NewGuid();

            device.Sale(new CardPayInfo(id, 2000000, ePosPayType.Sale));

            var t = Next(nameof(device.OperationChanged), id, eBankProcessingOperationEvents.Error);
            Assert.Equal(("Отклонено процессинговым центром", "51", "НЕДОСТАТОЧНО СРЕДСТВ", 20000m), (t.Error, t.ResponseCode, t.ResponseText, t.Amount));
            Assert.Contains("ОТКАЗ: НЕДОСТАТОЧНО СРЕДСТВ", t.Slip);
        }

        [Fact]
        public void Cancel_reaches_the_terminal_with_the_auth_code_of_the_sale()
        {
            var device = Start();
            var sale = Sale(device, 50000);
            var id = Guid.NewGuid();

            device.Cancel(new CancelCardPayInfo { Amount = 50000, AuthorizationCode = sale.AuthCode, CommandId = id });

            var t = Next(nameof(device.OperationChanged), id, eBankProcessingOperationEvents.Success);
            Assert.Equal((500m, sale.RRN, sale.AuthCode, 2L), (t.Amount, t.RRN, t.AuthCode, t.ReceiptNumber));
            Assert.StartsWith("ОТМЕНА", t.Slip);
        }

        [Fact]
        public void Refund_reaches_the_terminal_with_the_RRN_and_auth_code_of_the_sale()
        {
            var device = Start();
            var sale = Sale(device, 30000);
            var id = Guid.NewGuid();

            device.Refund(new CancelCardPayInfo { Amount = 10000, RRN = sale.RRN, AuthorizationCode = sale.AuthCode, InitialAmount = 30000, CommandId = id });

            var t = Next(nameof(device.OperationChanged), id, eBankProcessingOperationEvents.Success);
            Assert.Equal((100m, string.Empty), (t.Amount, t.Error));
            Assert.NotEqual(sale.RRN, t.RRN);
            Assert.StartsWith("ВОЗВРАТ", t.Slip);
        }

        [Fact]
        public void AcquiringReports_X_Z_and_reconciliation_print_the_batch_totals_and_Z_clears_them()
        {
            var device = Start(new BankProcessingSettings { SerialPort = eCOMPort.COM7, ReconciliationType = eReconciliationTypes.MIR });
            Sale(device, 10000);

            foreach (var (type, title, sales) in new[] { (eAcquiringReportType.ltX, "X-ОТЧЕТ", "ОПЛАТА: 1 на 100.00"), (eAcquiringReportType.ltZ, "Z-ОТЧЕТ", "ОПЛАТА: 1 на 100.00"),
                (eAcquiringReportType.Detail, "СВЕРКА ИТОГОВ МИР", "ОПЛАТА: 0 на 0.00") })
            {
                var id = Guid.NewGuid();
                device.AcquiringReport(type, id);

                var t = Next(nameof(device.ReconciliationFinish), id, eBankProcessingOperationEvents.Success);
                Assert.StartsWith(title, t.Slip);
                Assert.Contains(sales, t.Slip);
                Assert.Equal(string.Empty, t.Error);
            }
        }

        [Fact]
        public void Sale_with_amount_zero_is_refused_by_the_driver()
        {
            var device = Init(new BankProcessingSettings { SerialPort = eCOMPort.COM7, LastConnectionStatus = true });
            var id = Guid.NewGuid();

            device.Sale(new CardPayInfo(id, 0, ePosPayType.Sale));

            Assert.Equal("Сумма должна быть больше нуля", Next(nameof(device.OperationChanged), id, eBankProcessingOperationEvents.Error).Error);
        }

        [Fact]
        public void Terminal_not_answering_gives_a_failure_with_error()
        {
            StartTerminal(eCOMPort.COM8, "--silent");
            var device = Init(new BankProcessingSettings { SerialPort = eCOMPort.COM8, LastConnectionStatus = true });
            var id = Guid.NewGuid();

            device.Sale(new CardPayInfo(id, 100, ePosPayType.Sale));

            var t = Next(nameof(device.OperationChanged), id, eBankProcessingOperationEvents.Error);
            Assert.Equal("Терминал не отвечает", t.Error);
            Assert.Null(t.Slip);
        }

        [Fact]
        public void No_port_is_a_failure_with_the_port_error()
        {
            var device = Init(new BankProcessingSettings { SerialPort = eCOMPort.COM7, LastConnectionStatus = true });
            var id = Guid.NewGuid();

            device.AcquiringReport(eAcquiringReportType.ltX, id);

            Assert.StartsWith("Ошибка связи с терминалом: ", Next(nameof(device.OperationChanged), id, eBankProcessingOperationEvents.Error).Error);
            Assert.Equal("Не задан COM-порт терминала", Init(new BankProcessingSettings(), false).Ping(true).Error);
        }

        [Fact]
        public void Operation_counter_goes_beside_the_chosen_connection_file_and_leaves_it_as_it_was()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string connectionFile = Path.Combine(folder, "connect.ini");
            File.WriteAllText(connectionFile, "[Terminal]\nPort=COM7\n");
            try
            {
                var device = Start(new BankProcessingSettings { SerialPort = eCOMPort.COM7, ConnectionFilePath = connectionFile });
                Sale(device, 100);

                Assert.Equal("[Terminal]\nPort=COM7\n", File.ReadAllText(connectionFile));
                Assert.Equal(1, BitConverter.ToInt32(File.ReadAllBytes(Path.Combine(folder, "connect.state")), 0));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AcquiringReport_waits_for_the_sale_on_the_same_port()
        {
            var device = Start();
            Guid saleId = Guid.NewGuid(), reportId = Guid.NewGuid();

            device.Sale(new CardPayInfo(saleId, 100, ePosPayType.Sale));
            Assert.True(_displays.TryTake(out _, 10000));
            device.AcquiringReport(eAcquiringReportType.ltX, reportId);

            var results = new[] { Take(), Take() }.ToDictionary(e => e.Args.CommandId.Value, e => e.Args);
            Assert.Equal(eBankProcessingOperationEvents.Success, results[saleId].OperationEvent);
            Assert.Equal(1m, results[saleId].TransactionInfo.Amount);
            Assert.Equal(eBankProcessingOperationEvents.Success, results[reportId].OperationEvent);
            Assert.StartsWith("X-ОТЧЕТ", results[reportId].TransactionInfo.Slip);
            Assert.Contains("ОПЛАТА: 1 на 1.00", results[reportId].TransactionInfo.Slip);
        }
    }
}
