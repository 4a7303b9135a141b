using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.FiscalRegister.Mercury;
using Xunit;

namespace Melmebex.Tests.Mercury
{
    /// <summary>
    /// Драйвер Меркурия так, как его ведёт бизнес-логика (Init(true, настройки), затем IFiscalRegister),
    /// против стенда сервиса ККМ: у каждого теста свой процесс стенда на своём порту 127.0.0.1
    /// </summary>
    public class MercuryFiscalRegisterTests : IDisposable
    {
        private const string Inn = "500100732259";
        private const string Mark = "010460043993125621JgXJ5.T";
        private static int s_port = 22100;
        private readonly int _port = Interlocked.Increment(ref s_port);
        private readonly List<string> _printed = new List<string>();
        private Process _service;
        private IFiscalRegister _fr;

        public void Dispose()
        {
            _fr?.Dispose();
            StopService();
        }

        private IFiscalRegister Start(bool withService = true)
        {
            if (withService)
                StartService();
            _fr = new MercuryFiscalRegister();
            var settings = new FiscalRegisterSettings { ConnectionType = eConnectionType.TCP, IP = "127.0.0.1", Port = _port, SerialPort = eCOMPort.COM3, Baud = eBaudValues.B115200 };
            var init = _fr.Init(true, settings.ToJson(false, false, false, true));
            Assert.Equal(withService, init.Result);
            return _fr;
        }

        private void StartService()
        {
            var ready = new ManualResetEventSlim();
            _service = new Process
            {
                StartInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MercuryKkmService.exe")}\" {_port}")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                }
            };
            _service.OutputDataReceived += (s, e) =>
            {
                lock (_printed)
                    _printed.Add(e.Data);
                if (e.Data == "ready")
                    ready.Set();
            };
            _service.Start();
            _service.BeginOutputReadLine();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "стенд сервиса ККМ не запустился");
        }

        private void StopService()
        {
            if (_service == null)
                return;
            _service.StandardInput.Close();
            if (!_service.WaitForExit(5000))
                _service.Kill();
            _service.WaitForExit();
            _service.Dispose();
            _service = null;
        }

        /// <summary>
        /// Напечатанное стендом ККТ (строки ленты без префикса)
        /// </summary>
        private string Tape()
        {
            Thread.Sleep(200);
            lock (_printed)
                return string.Join("\n", _printed.Where(l => l != null && l.StartsWith("[печать] ")).Select(l => l.Substring(9)));
        }

        private static RegisterCheckInfo Check(decimal cash = 100m, decimal card = 80m) => new RegisterCheckInfo
        {
            Id = Guid.NewGuid(),
            Type = eReceiptType.SELL,
            TaxationType = eTaxationType.Osn,
            CashierName = "Иванов",
            CashierInn = Inn,
            Positions = new List<CheckPosition>
            {
                new CheckPosition { Name = "Хлеб", Price = 50m, Quantity = 2m, Tax = eTaxType.Vat10, PaymentMethod = ePaymentMethodType.FullPayment, PaymentObject = ePaymentObject.Product },
                new CheckPosition { Name = "Обувь", Price = 80m, Quantity = 1m, Tax = eTaxType.Vat20, PaymentMethod = ePaymentMethodType.FullPayment, PaymentObject = ePaymentObject.Product,
                    Nomenclature = new Nomenclature { InitialCode = Mark } }
            },
            Payments = new List<Payment> { new Payment { Method = ePaymentType.CASH, Amount = cash }, new Payment { Method = ePaymentType.CARD, Amount = card } }
        };

        [Fact]
        public void PingAndFullInformationReadTheDeviceAndItsRegistration()
        {
            var fr = Start();
            var stopwatch = Stopwatch.StartNew();
            Assert.True(fr.Ping().Result);
            var info = fr.GetFullInformation();
            // ответ читается по длине кадра, а не до истечения 10 с
            Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 5000);
            Assert.True(info.Success, info.Error);
            Assert.Equal(("Меркурий-115Ф", "00115012", "9999078900012345", "1.2", 48u, eShiftState.Closed, 1u),
                (info.ModelName, info.SerialNumber, info.FnNumber, info.FfdVersion, info.LineLength, info.ShiftState.Value, info.FdLastDoc));
            // регистрация: коды Меркурия систем налогообложения 0, 1 и признака агента 5 (комиссионер)
            Assert.Equal(("0000000001002456", "ООО «Ромашка»", "7701234567", "21101", eTaxationType.Osn | eTaxationType.UsnIncome, eAgentSign.CommissionAgent),
                (info.RegNumber, info.CompanyName, info.CompanyInn, info.OfdPort, info.TaxationType, info.AgentSign.Value));
        }

        [Fact]
        public void OpenShiftOpensTheNextShiftOnce()
        {
            var fr = Start();
            var doc = fr.OpenShift("Иванов", Inn, true, null);
            Assert.True(doc.Success, doc.Error);
            Assert.Equal((2u, 1u), (doc.FdNumber.Value, doc.ShiftNumber));
            Assert.Matches(@"^\d+$", doc.FiscalSign);
            Assert.Contains($"ОТЧЁТ ОБ ОТКРЫТИИ СМЕНЫ СМЕНА 1 ФД 2 ФП {doc.FiscalSign}", Tape());
            Assert.Equal("Смена уже открыта", fr.OpenShift("Иванов", Inn, true, null).Error);
        }

        [Fact]
        public void RegisterCheckSellsTwoPositionsForCashAndCard()
        {
            var fr = Start();
            Assert.Equal("Смена не открыта", fr.RegisterCheck(Check()).Single().Error);
            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);

            var sale = fr.RegisterCheck(Check()).Single();
            Assert.True(sale.Success, sale.Error);
            Assert.Equal((3u, 1u, 180m, 100m, 80m, 100m), (sale.FdNumber.Value, sale.ShiftNumber, sale.Total, sale.CashAmount, sale.CardAmount, sale.CashBalance));
            Assert.Contains($"КАССОВЫЙ ЧЕК 1 ИТОГ 180.00 СДАЧА 0.00 СМЕНА 1 ФД 3 ФП {sale.FiscalSign}", Tape());

            var underpaid = fr.RegisterCheck(Check(cash: 50m)).Single();
            Assert.StartsWith("Сумма платежей по чеку (180) не соответствует", underpaid.Error);
            Assert.Equal(3u, fr.GetFullInformation().FdLastDoc);
        }

        [Fact]
        public void RegisterCheckRefusesAMarkingCodeThatFailsTheCheckAndLeavesNoOpenReceipt()
        {
            var fr = Start();
            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);
            var check = Check();
            check.Positions[1].Nomenclature.InitialCode = "010460043993125721JgXJ5.T";
            Assert.Equal("Код маркировки 010460043993125721JgXJ5.T не прошёл проверку", fr.RegisterCheck(check).Single().Error);
            Assert.True(fr.RegisterCheck(Check()).Single().Success);
        }

        [Fact]
        public void CloseShiftReportsTheShiftAndItsCash()
        {
            var fr = Start();
            Assert.Equal("Смена не открыта", fr.CloseShift("Иванов", Inn, true, null).Error);
            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.True(fr.CashIncome(1000m, "Иванов", Inn).Success);
            Assert.True(fr.RegisterCheck(Check()).Single().Success);

            var close = fr.CloseShift("Иванов", Inn, true, null);
            Assert.True(close.Success, close.Error);
            Assert.Equal((4u, 1u, 1100m), (close.FdNumber.Value, close.ShiftNumber, close.CashBalance));
            Assert.Equal(eShiftState.Closed, fr.GetFullInformation().ShiftState);
        }

        [Fact]
        public void CashIncomeAndOutcomeMoveTheBalanceAndADeviceErrorReachesTheResult()
        {
            var fr = Start();
            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.Equal(500m, fr.CashIncome(500m, "Иванов", Inn).CashBalance);
            Assert.Equal(300m, fr.CashOutcome(200m, "Иванов", Inn).CashBalance);

            Assert.Equal("Недостаточно наличных в денежном ящике (300.00) для выплаты 1000.00", fr.CashOutcome(1000m, "Иванов", Inn).Error);
            Assert.Equal(300m, fr.GetFullInformation().CashBalance);
        }

        [Fact]
        public void XReportPrintDocumentAndCashDrawer()
        {
            var fr = Start();
            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.True(fr.CashIncome(250m, "Иванов", Inn).Success);
            Assert.True(fr.XReport().Success);
            Assert.True(fr.OpenCashDrawer().Success);
            Assert.True(fr.PrintDocumentByNumber(1).Success);
            Assert.Equal("Документ 3 не найден в ФН", fr.PrintDocumentByNumber(3).Error);
            var tape = Tape();
            Assert.Contains("X-ОТЧЁТ ПО СЕКЦИЯМ СМЕНА 1 ЧЕКОВ 0 НАЛИЧНЫХ 250.00", tape);
            Assert.Contains("ДЕНЕЖНЫЙ ЯЩИК ОТКРЫТ", tape);
            Assert.Contains("КОПИЯ ОТЧЁТ О РЕГИСТРАЦИИ ФД 1", tape);
        }

        [Fact]
        public void PrintNonFiscalPrintsTextAndBarcodes()
        {
            var fr = Start();
            var text = new PrintInfo { Content = "Спасибо за покупку\nЖдём вас снова" };
            var ean8 = new PrintInfo { Content = "46009333", PrintType = ePrintType.Barcode, BarcodeType = eBarcodeType.EAN8 };
            var ean13 = new PrintInfo { Content = "4600439931256", PrintType = ePrintType.Barcode, BarcodeType = eBarcodeType.EAN13 };
            Assert.True(fr.PrintNonFiscal(new List<PrintInfo> { text, ean8, ean13 }).Success);
            Assert.Contains("Спасибо за покупку\nЖдём вас снова\nШТРИХКОД 1: 46009333\nШТРИХКОД 2: 4600439931256", Tape());

            ean13.Content = "4600439931257";
            Assert.Equal("Значение «4600439931257» не подходит для штрихкода типа 2", fr.PrintNonFiscal(new List<PrintInfo> { ean13 }).Error);
            ean13.BarcodeType = null;
            Assert.Equal("Тип штрихкода (не указан) не поддерживается ККТ Меркурий", fr.PrintNonFiscal(new List<PrintInfo> { ean13 }).Error);
        }

        [Fact]
        public void SetDateTimeSetsTheClockOnlyInAClosedShift()
        {
            var fr = Start();
            var dateTime = DateTime.Now.AddDays(-3);
            var result = fr.SetDateTime(dateTime);
            Assert.True(result.Success, result.Error);
            Assert.InRange((result.DateTimeKkm.Value - dateTime).TotalSeconds, -1, 5);

            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.Equal("Смена открыта: установка даты и времени невозможна", fr.SetDateTime(DateTime.Now).Error);
        }

        [Fact]
        public void ReportOfdExchangeStatusCountsUnsentDocuments()
        {
            var fr = Start();
            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.True(fr.CloseShift("Иванов", Inn, true, null).Success);
            var report = fr.ReportOfdExchangeStatus();
            Assert.True(report.Success, report.Error);
            Assert.Equal((4u, 3u, 2u), (report.FdNumber.Value, report.FdUnsendCount.Value, report.FdUnsendFirstNumber.Value));
            Assert.Equal(report.FdUnsendFirstAt.Value.Date, DateTime.Today);
        }

        [Fact]
        public void GetFnStateAndResetSettingsAndTheServiceGone()
        {
            var fr = Start();
            Assert.Equal(eFiscalStatus.FiscalMode, fr.GetFnState().Value);
            Assert.True(fr.ResetSettings().Success);
            Assert.True(fr.OpenShift("Иванов", Inn, true, null).Success);

            StopService();
            Assert.Equal($"Нет связи с сервисом ККМ Меркурий 127.0.0.1:{_port} (GetStatus)", fr.GetFnState().Error);
            Assert.False(fr.Ping().Result);
            Assert.Equal($"Нет связи с сервисом ККМ Меркурий 127.0.0.1:{_port} (OpenSession)", fr.ResetSettings().Error);
        }

        [Fact]
        public void ServiceNotRunningGivesAnErrorResult()
        {
            var fr = Start(withService: false);
            var error = $"Нет связи с сервисом ККМ Меркурий 127.0.0.1:{_port} (OpenSession)";
            Assert.Equal(error, fr.Ping().Error);
            Assert.Equal(eDeviceStatus.Error, fr.State);
            Assert.Equal(error, fr.OpenShift("Иванов", Inn, true, null).Error);
        }

        [Fact]
        public void RegistrationAfterPreRegistrationChecksChangesTheRequisites()
        {
            var fr = Start();
            var form = new FiscalizationForm
            {
                Type = RegistrationType.Reregistration,
                Reason = new[] { 2 },
                Cashier = new RegistrationCashier { Name = "Иванов", Vatin = Inn },
                Device = new RegistrationDevice { RegistrationNumber = "0000000001002456", FnNumber = "9999078900012345", SerialNumber = "00115012" },
                Parameters = new RegistrationParameters { CompanyName = "ООО Лютик", CompanyInn = "7702345678", InstallAddress = "Москва", TaxationTypes = new[] { eTaxationType.UsnIncome }, Agents = eAgentSign.PayingAgent },
                OFD = new RegistrationOfd { Name = "ОФД", Server = "ofd.test", Inn = "7704211201", Port = 21102 }
            };
            var check = fr.PreRegistrationChecks(form);
            Assert.True(check.Success, check.Error);

            var doc = fr.Registration(form);
            Assert.True(doc.Success, doc.Error);
            Assert.Equal(2u, doc.FdNumber.Value);
            var info = fr.GetFullInformation();
            Assert.Equal(("ООО Лютик", "7702345678", "21102", eTaxationType.UsnIncome, eAgentSign.PayingAgent),
                (info.CompanyName, info.CompanyInn, info.OfdPort, info.TaxationType, info.AgentSign.Value));

            form.Type = RegistrationType.Registration;
            Assert.Equal("ККТ уже зарегистрирована", fr.Registration(form).Error);
            form.Device.FnNumber = "9999078900009999";
            form.Device.SerialNumber = "1";
            Assert.StartsWith("Номер ФН в данных регистрации", fr.Registration(form).Error);
        }

        [Fact]
        public void ValidateMarkingCodesChecksEachCodeInTheFnAndOnline()
        {
            var fr = Start();
            var result = fr.ValidateMarkingCodes(new List<string> { Mark, "010460043993125721JgXJ5.T", "4600439931256" });
            Assert.True(result.Success, result.Error);
            Assert.Equal(new[] { eMarkingCodeOnlineValidationResult.Valid, eMarkingCodeOnlineValidationResult.Invalid, eMarkingCodeOnlineValidationResult.Invalid },
                result.ValidationResultDictionary.Values.ToArray());
        }
    }
}
