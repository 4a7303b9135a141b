using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.FiscalRegister.VikiPrint;
using Xunit;

namespace Melmebex.Tests.VikiPrint
{
    /// <summary>
    /// Драйвер VikiPrint так, как его ведёт бизнес-логика (Init(true, настройки), затем IFiscalRegister), против стенда ККТ
    /// на псевдотерминале: порт COM5 (COM6 - второй стенд) - ссылка на терминал в рабочем каталоге, напечатанное - вывод стенда
    /// </summary>
    public class VikiPrintFiscalRegisterTests : IDisposable
    {
        private const string Inn = "500100732259";
        private const string Mark = "010460043993125621JgXJ5.T";
        private readonly List<IDisposable> _started = new List<IDisposable>();
        private readonly Printer _printer;
        private readonly IFiscalRegister _fr;

        public VikiPrintFiscalRegisterTests()
        {
            try
            {
                _printer = Run(new Printer(eCOMPort.COM5));
                _fr = Start(eCOMPort.COM5);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose() => _started.AsEnumerable().Reverse().ToList().ForEach(s => s.Dispose());

        private T Run<T>(T started) where T : IDisposable
        {
            _started.Add(started);
            return started;
        }

        private IFiscalRegister Start(eCOMPort port, bool answers = true, bool releaseConnection = false)
        {
            var fr = Run(new VikiPrintFiscalRegister());
            var settings = new FiscalRegisterSettings { SerialPort = port, ReleaseConnection = releaseConnection };
            Assert.Equal(answers, fr.Init(true, settings.ToJson(false, false, false, true)).Result);
            return fr;
        }

        private static RegisterCheckInfo Check(Guid id, params Guid[] retryFor) => new RegisterCheckInfo
        {
            Id = id,
            RetryForCommands = retryFor.ToList(),
            Type = eReceiptType.SELL,
            TaxationType = eTaxationType.Osn,
            CashierName = "Иванов",
            CashierInn = Inn,
            Print = true,
            Positions = new List<CheckPosition>
            {
                new CheckPosition { Name = "Хлеб", Price = 50m, Quantity = 2m, Tax = eTaxType.Vat10, PaymentMethod = ePaymentMethodType.FullPayment, PaymentObject = ePaymentObject.Product },
                new CheckPosition { Name = "Обувь", Price = 80m, Quantity = 1m, Tax = eTaxType.Vat20, PaymentMethod = ePaymentMethodType.FullPayment, PaymentObject = ePaymentObject.Product,
                    Nomenclature = new Nomenclature { InitialCode = Mark } }
            },
            Payments = new List<Payment> { new Payment { Method = ePaymentType.CASH, Amount = 100m }, new Payment { Method = ePaymentType.CARD, Amount = 80m } }
        };

        [Fact]
        public void PingAndFullInformationReadTheDevice()
        {
            Assert.True(_fr.Ping().Result);
            var info = _fr.GetFullInformation();
            Assert.True(info.Success, info.Error);
            Assert.Equal(("0000000001012345", "9999078900001234", "7701234567", "ООО Ромашка", "1.2", eTaxationType.Osn | eTaxationType.UsnIncome),
                (info.RegNumber, info.FnNumber, info.CompanyInn, info.CompanyName, info.FfdVersion, info.TaxationType));
            Assert.Equal((eShiftState.Closed, 1u, 0u, 0m, 48u), (info.ShiftState.Value, info.FdNumber, info.FdUnsendCount, info.CashBalance, info.LineLength));
            Assert.InRange((info.DateTimeKkm.Value - DateTime.Now).TotalSeconds, -5, 5);
        }

        [Fact]
        public void OpenShiftOpensTheNextShiftOnce()
        {
            var doc = _fr.OpenShift("Иванов", Inn, true, null);
            Assert.True(doc.Success, doc.Error);
            Assert.Equal((2u, 1u), (doc.FdNumber.Value, doc.ShiftNumber));
            Assert.False(string.IsNullOrEmpty(doc.FiscalSign));
            Assert.True(_printer.Printed("ОТКРЫТИЕ СМЕНЫ 1 " + Inn + ":Иванов"));
            Assert.Equal("Некорректный статус ККТ", _fr.OpenShift("Иванов", Inn, true, null).Error);
        }

        [Fact]
        public void ShiftDocumentsWithoutPrintAreNotPrintedAndPrintingResumes()
        {
            Assert.True(_fr.OpenShift("Иванов", Inn, false, null).Success);
            Assert.True(_fr.CloseShift("Иванов", Inn, false, null).Success);
            Assert.True(_fr.XReport().Success);
            Assert.True(_printer.Printed("ОТЧЁТ О СОСТОЯНИИ СЧЁТЧИКОВ, СМЕНА 1"));
            Assert.DoesNotContain("СМЕНЫ 1", _printer.Paper);
        }

        [Fact]
        public void WithAReleasedPortEachJobOpensItAgain()
        {
            _fr.Dispose();
            var fr = Start(eCOMPort.COM5, releaseConnection: true);
            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.Equal(eShiftState.Open, fr.GetFullInformation().ShiftState);
        }

        [Fact]
        public void RegisterCheckMakesTheReceiptInTheOpenShiftAndARetryFindsItInTheFn()
        {
            var id = Guid.NewGuid();
            var sale = _fr.RegisterCheck(Check(id)).Single();
            Assert.True(sale.Success, sale.Error);
            Assert.Equal((3u, 1u, 180m, 100m, 80m, 100m), (sale.FdNumber.Value, sale.ShiftNumber, sale.Total, sale.CashAmount, sale.CardAmount, sale.CashBalance));
            Assert.True(_printer.Printed("Хлеб 2.00 x 50.00\nОбувь 1.00 x 80.00 [КМ]"));

            // второй чек - в той же смене, смена не переоткрывается
            var next = _fr.RegisterCheck(Check(Guid.NewGuid())).Single();
            Assert.Equal((4u, 1u), (next.FdNumber.Value, next.ShiftNumber));

            // программа перезапущена без кэша чеков: повтор команды читает чек из ФН по тегу 1084/1086
            _fr.Dispose();
            File.Delete("FnDocsCache.json".GetFullPath());
            var results = Start(eCOMPort.COM5).RegisterCheck(Check(Guid.NewGuid(), id));
            Assert.Equal(2, results.Count);
            Assert.True(results[0].Success);
            var found = results[1];
            Assert.Equal((id, sale.FdNumber, sale.FiscalSign, sale.FdDate, 1u, 180m, 100m, 80m), (found.CommandId, found.FdNumber, found.FiscalSign, found.FdDate, found.ShiftNumber, found.Total, found.CashAmount, found.CardAmount));
        }

        [Fact]
        public void CloseShiftReportsTheShiftTotals()
        {
            Assert.Equal("Некорректный статус ККТ", _fr.CloseShift("Иванов", Inn, true, null).Error);
            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.True(_fr.CashIncome(1000m, "Иванов", Inn).Success);
            Assert.True(_fr.RegisterCheck(Check(Guid.NewGuid())).Single().Success);

            var close = _fr.CloseShift("Иванов", Inn, true, null);
            Assert.True(close.Success, close.Error);
            var ops = close.ShiftOperations;
            Assert.Equal((5u, 1u, 1, 180m, 1, 1000m, 0), (close.FdNumber.Value, close.ShiftNumber, ops.ReceiptSell.Count.Value, ops.ReceiptSell.Sum.Value, ops.CashIncome.Count.Value, ops.CashIncome.Sum.Value, ops.CashOutcome.Count.Value));
            Assert.Equal(eShiftState.Closed, _fr.GetFullInformation().ShiftState);
        }

        [Fact]
        public void CashIncomeAndOutcomeMoveTheBalanceAndADeviceErrorReachesTheResult()
        {
            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.Equal(500m, _fr.CashIncome(500m, "Иванов", Inn).CashBalance);
            Assert.True(_fr.CashOutcome(200m, "Иванов", Inn).Success);
            Assert.Equal(300m, _fr.GetFullInformation().CashBalance);

            Assert.Equal("В кассе недостаточно наличности.", _fr.CashOutcome(1000m, "Иванов", Inn).Error);
            Assert.Equal(300m, _fr.GetFullInformation().CashBalance);
        }

        [Fact]
        public void XReportCashDrawerAndACopyOfADocument()
        {
            Assert.True(_fr.RegisterCheck(Check(Guid.NewGuid())).Single().Success);
            Assert.True(_fr.XReport().Success);
            Assert.True(_printer.Printed("ОТЧЁТ О СОСТОЯНИИ СЧЁТЧИКОВ, СМЕНА 1"));
            Assert.True(_fr.OpenCashDrawer().Success);
            Assert.True(_printer.Printed("[денежный ящик открыт]"));

            var copy = _fr.PrintDocumentByNumber(3);
            Assert.True(copy.Success, copy.Error);
            Assert.True(_printer.Printed("КАССОВЫЙ ЧЕК (1)"));
            Assert.True(_printer.Printed("Обувь"));
            Assert.Matches(@"ИТОГ\s+=180", _printer.Paper);
            Assert.Equal("Нет запрошенных данных в ФН", _fr.PrintDocumentByNumber(4).Error);
        }

        [Fact]
        public void PrintNonFiscalPrintsTextAndBarcode()
        {
            var text = new PrintInfo { Content = "Спасибо за покупку\nЖдём вас снова" };
            var barcode = new PrintInfo { Content = "4600439931256", PrintType = ePrintType.Barcode, BarcodeType = eBarcodeType.EAN13, Cut = true };
            Assert.True(_fr.PrintNonFiscal(new List<PrintInfo> { text, barcode }).Success);
            Assert.True(_printer.Printed("Ждём вас снова"));
            Assert.True(_printer.Printed("[штрихкод 2: 4600439931256]\n[отрезка]"));

            barcode.BarcodeType = null;
            Assert.Equal("Для штриход-кода \"4600439931256\" не выбран тип.", _fr.PrintNonFiscal(new List<PrintInfo> { text, barcode }).Error);
        }

        [Fact]
        public void SetDateTimeSetsTheClockOnlyInAClosedShift()
        {
            var dateTime = DateTime.Now.AddDays(-3);
            var result = _fr.SetDateTime(dateTime);
            Assert.True(result.Success, result.Error);
            Assert.InRange((result.DateTimeKkm.Value - dateTime).TotalSeconds, -1, 5);

            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.Equal("Для выполнения команды необходимо закрыть смену", _fr.SetDateTime(DateTime.Now).Error);
        }

        [Fact]
        public void ReportOfdExchangeStatusCountsUnsentDocumentsAndReportsAnExhaustedFn()
        {
            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.True(_fr.CloseShift("Иванов", Inn, true, null).Success);
            var report = _fr.ReportOfdExchangeStatus();
            Assert.True(report.Success, report.Error);
            Assert.Equal((4u, 3u, 2u), (report.FdNumber.Value, report.FdUnsendCount.Value, report.FdUnsendFirstNumber.Value));

            // срок ФН истёк: ККТ не формирует отчёт, причина читается из предупреждений ФН
            Assert.True(_fr.SetDateTime(DateTime.Now.AddYears(2)).Success);
            Assert.Equal("Исчерпан ресурс ФН", _fr.ReportOfdExchangeStatus().Error);
        }

        [Fact]
        public void ANewRegisterIsResetAndRegistered()
        {
            Run(new Printer(eCOMPort.COM6, "--new"));
            var fr = Start(eCOMPort.COM6);
            Assert.Equal(eFiscalStatus.ReadyForFiscalization, fr.GetFnState().Value);
            Assert.True(fr.ResetSettings().Success);

            var form = new FiscalizationForm
            {
                Type = RegistrationType.Registration,
                Cashier = new RegistrationCashier { Name = "Иванов", Vatin = Inn },
                Device = new RegistrationDevice { RegistrationNumber = "0000000002054321", FnNumber = "9999078900001234", SerialNumber = "0012345678" },
                Parameters = new RegistrationParameters { CompanyName = "ООО Ромашка", CompanyInn = "7702345678", InstallAddress = "Москва", InstallPlace = "Магазин", FnsUrl = "www.nalog.gov.ru", TaxationTypes = new[] { eTaxationType.UsnIncome }, FfdVersionEnum = eFfdVersion.ffd1_2 },
                OFD = new RegistrationOfd { Name = "ОФД", Server = "ofd.example", Inn = "7704211201", Port = 21101 }
            };
            var check = fr.PreRegistrationChecks(form);
            Assert.True(check.Success, check.Error);
            var doc = fr.Registration(form);
            Assert.True(doc.Success, doc.Error);
            Assert.Equal(1u, doc.FdNumber.Value);

            var info = fr.GetFullInformation();
            Assert.Equal(("0000000002054321", "7702345678", eTaxationType.UsnIncome, "ofd.example", "21101"), (info.RegNumber, info.CompanyInn, info.TaxationType, info.OfdServer, info.OfdPort));
            Assert.Equal(eFiscalStatus.FiscalMode, fr.GetFnState().Value);
            Assert.Equal("Настройки не сброшены: ККТ зарегистрирована", fr.ResetSettings().Error);
        }

        [Fact]
        public void APrinterThatDoesNotAnswerGivesAnError()
        {
            Run(new Printer(eCOMPort.COM6, "--silent"));
            var fr = Start(eCOMPort.COM6, answers: false);
            Assert.Equal("Нет ответа от ККТ", fr.XReport().Error);
        }

        /// <summary>
        /// Стенд ККТ: отдельный процесс, ссылка на его терминал под именем порта в рабочем каталоге
        /// </summary>
        private sealed class Printer : IDisposable
        {
            [DllImport("libc")]
            private static extern int symlink(string target, string path);

            private readonly Process _process;
            private readonly string _link;
            private readonly StringBuilder _paper = new StringBuilder();
            private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();
            private string _pty;

            public Printer(eCOMPort port, params string[] args)
            {
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VikiPrintDevice.exe");
                _process = new Process
                {
                    StartInfo = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}")
                    {
                        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
                    }
                };
                _process.OutputDataReceived += (s, e) =>
                {
                    if (_pty == null)
                    {
                        _pty = e.Data;
                        _ready.Set();
                    }
                    else
                        lock (_paper)
                            _paper.Append(e.Data).Append('\n');
                };
                _process.Start();
                _process.BeginOutputReadLine();
                Assert.True(_ready.Wait(10000));
                _link = Path.GetFullPath(port.ToString());
                File.Delete(_link);
                Assert.Equal(0, symlink(_pty, _link));
            }

            public string Paper
            {
                get { lock (_paper) return _paper.ToString(); }
            }

            public bool Printed(string text) => SpinWait.SpinUntil(() => Paper.Contains(text), 3000);

            public void Dispose()
            {
                File.Delete(_link);
                _process.StandardInput.Close();
                if (!_process.WaitForExit(3000))
                    _process.Kill();
                _process.WaitForExit();
                _process.Dispose();
            }
        }
    }
}
