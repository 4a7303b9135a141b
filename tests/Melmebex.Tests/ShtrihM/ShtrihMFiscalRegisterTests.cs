using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Resources;
using Melmebex.FiscalRegister.ShtrihM;
using Xunit;

namespace Melmebex.Tests.ShtrihM
{
    /// <summary>
    /// Драйвер Штрих-М так, как его ведёт бизнес-логика (Init(true, настройки), затем IFiscalRegister), против стенда DrvFR.
    /// Каждый тест работает со своей ККТ (свой порт на 127.0.0.1)
    /// </summary>
    public class ShtrihMFiscalRegisterTests : IDisposable
    {
        private const string Inn = "500100732259";
        private static int s_port = 17000;
        private readonly string _settings;
        private readonly List<IFiscalRegister> _registers = new List<IFiscalRegister>();
        private readonly IFiscalRegister _fr;

        public ShtrihMFiscalRegisterTests()
        {
            _settings = new FiscalRegisterSettings { ConnectionType = eConnectionType.TCP, IP = "127.0.0.1", Port = Interlocked.Increment(ref s_port) }
                .ToJson(false, false, false, true);
            _fr = Start();
        }

        public void Dispose() => _registers.ForEach(r => r.Dispose());

        private IFiscalRegister Start()
        {
            IFiscalRegister fr = new ShtrihMFiscalRegister();
            _registers.Add(fr);
            Assert.True(fr.Init(true, _settings).Result);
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
            Positions = new List<CheckPosition>
            {
                new CheckPosition { Name = "Хлеб", Price = 50m, Quantity = 2m, Tax = eTaxType.Vat10, PaymentMethod = ePaymentMethodType.FullPayment, PaymentObject = ePaymentObject.Product },
                new CheckPosition { Name = "Обувь", Price = 80m, Quantity = 1m, Tax = eTaxType.Vat20, PaymentMethod = ePaymentMethodType.FullPayment, PaymentObject = ePaymentObject.Product,
                    Nomenclature = new Nomenclature { InitialCode = "010460043993125621JgXJ5.T" } }
            },
            Payments = new List<Payment> { new Payment { Method = ePaymentType.CASH, Amount = 100m }, new Payment { Method = ePaymentType.CARD, Amount = 80m } }
        };

        [Fact]
        public void PingAndFullInformationReadTheDevice()
        {
            Assert.True(_fr.Ping().Result);
            var info = _fr.GetFullInformation();
            Assert.True(info.Success, info.Error);
            Assert.Equal(("0000000001012345", "9999078900001234", "0012345678901234", "7701234567", eShiftState.Closed, 48u),
                (info.RegNumber, info.FnNumber, info.SerialNumber, info.CompanyInn, info.ShiftState.Value, info.LineLength));
        }

        [Theory]
        [InlineData(Inn, null)]
        [InlineData("12345678", "ИНН кассира может состоять только из 12 цифр")]
        public void OpenShiftOpensTheNextShiftOnce(string cashierInn, string error)
        {
            var doc = _fr.OpenShift("Иванов", cashierInn, true, null);
            Assert.Equal(error, string.IsNullOrEmpty(doc.Error) ? null : doc.Error);
            if (error != null)
                return;
            Assert.Equal((2u, 1u), (doc.FdNumber.Value, doc.ShiftNumber));
            Assert.False(string.IsNullOrEmpty(doc.FiscalSign));
            Assert.Equal("Смена уже открыта", _fr.OpenShift("Иванов", cashierInn, true, null).Error);
        }

        [Fact]
        public void RegisterCheckMakesTheReceiptAndARetryFindsItInTheFn()
        {
            var id = Guid.NewGuid();
            var sale = _fr.RegisterCheck(Check(id)).Single();
            Assert.True(sale.Success, sale.Error);
            Assert.Equal((3u, 1u, 180m, 100m, 80m), (sale.FdNumber.Value, sale.ShiftNumber, sale.Total, sale.CashAmount, sale.CardAmount));

            // программа перезапущена без кэша чеков: повтор команды читает чек из ФН по тегу 1084/1086
            File.Delete("FnDocsCache.json".GetFullPath());
            var results = Start().RegisterCheck(Check(Guid.NewGuid(), id));
            Assert.Equal(2, results.Count);
            Assert.True(results[0].Success);
            var found = results[1];
            Assert.Equal((id, sale.FdNumber, sale.FiscalSign, 180m, 100m, 80m), (found.CommandId, found.FdNumber, found.FiscalSign, found.Total, found.CashAmount, found.CardAmount));
        }

        [Fact]
        public void CloseShiftReportsTheShiftTotals()
        {
            Assert.Equal("Нельзя закрыть не открытую смену", _fr.CloseShift("Иванов", Inn, true, null).Error);
            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.True(_fr.CashIncome(1000m, "Иванов", Inn).Success);
            Assert.True(_fr.RegisterCheck(Check(Guid.NewGuid())).Single().Success);

            var close = _fr.CloseShift("Иванов", Inn, true, null);
            Assert.True(close.Success, close.Error);
            var ops = close.ShiftOperations;
            Assert.Equal((4u, 1, 100m, 80m, 180m, 1, 1000m),
                (close.FdNumber.Value, ops.ReceiptSell.Count, ops.ReceiptSell.CashAmount, ops.ReceiptSell.CardAmount, ops.ReceiptSell.Sum, ops.CashIncome.Count, ops.CashIncome.Sum));
            Assert.Equal(eShiftState.Closed, _fr.GetFullInformation().ShiftState);
        }

        [Fact]
        public void CashIncomeAndOutcomeMoveTheBalanceAndADeviceErrorReachesTheResult()
        {
            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            var income = _fr.CashIncome(500m, "Иванов", Inn);
            var outcome = _fr.CashOutcome(200m, "Иванов", Inn);
            var sale = _fr.RegisterCheck(Check(Guid.NewGuid())).Single();
            Assert.Equal((true, 500m, true, 300m, 400m), (income.Success, income.CashBalance, outcome.Success, outcome.CashBalance, sale.CashBalance));
            Assert.True(_fr.XReport().Success);
            var info = _fr.GetFullInformation();
            Assert.Equal((400m, sale.FdNumber.Value), (info.CashBalance, info.FdLastDoc));

            Assert.Equal("CashOutcome: Не хватает наличности в кассе", _fr.CashOutcome(1000m, "Иванов", Inn).Error);
            Assert.Equal(400m, _fr.GetFullInformation().CashBalance);
        }

        [Fact]
        public void XReportPrintDocumentAndCashDrawer()
        {
            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.True(_fr.XReport().Success);
            Assert.True(_fr.OpenCashDrawer().Success);
            Assert.True(_fr.PrintDocumentByNumber(2).Success);
            Assert.Equal("FNPrintDocument: Нет запрошенных данных", _fr.PrintDocumentByNumber(3).Error);
        }

        [Fact]
        public void PrintNonFiscalPrintsTextAndBarcode()
        {
            var text = new PrintInfo { Content = "Спасибо за покупку\nЖдём вас снова" };
            var barcode = new PrintInfo { Content = "4600439931256", PrintType = ePrintType.Barcode, BarcodeType = eBarcodeType.EAN13, Cut = true };
            Assert.True(_fr.PrintNonFiscal(new List<PrintInfo> { text, barcode }).Success);

            barcode.BarcodeType = null;
            Assert.Equal("Тип штрихкода 4600439931256 не указан", _fr.PrintNonFiscal(new List<PrintInfo> { text, barcode }).Error);
        }

        [Fact]
        public void SetDateTimeSetsTheClockOnlyInAClosedShift()
        {
            var dateTime = DateTime.Now.AddDays(-3);
            var result = _fr.SetDateTime(dateTime);
            Assert.True(result.Success, result.Error);
            Assert.InRange((result.DateTimeKkm.Value - dateTime).TotalSeconds, -1, 5);

            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.Equal(SR.FiscalRegister_Error_DateOpetated, _fr.SetDateTime(DateTime.Now).Error);
        }

        [Fact]
        public void ReportOfdExchangeStatusCountsUnsentDocumentsAndReportsAFailure()
        {
            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.True(_fr.CloseShift("Иванов", Inn, true, null).Success);
            var report = _fr.ReportOfdExchangeStatus();
            Assert.True(report.Success, report.Error);
            Assert.Equal((4u, 3u, 2u), (report.FdNumber.Value, report.FdUnsendCount.Value, report.FdUnsendFirstNumber.Value));

            // срок ФН истёк: отчёт не формируется, ошибка драйвера попадает в результат
            Assert.True(_fr.SetDateTime(DateTime.Now.AddYears(2)).Success);
            Assert.Equal("FNBeginCalculationStateReport: Исчерпан ресурс ФН", _fr.ReportOfdExchangeStatus().Error);
        }

        [Fact]
        public void GetFnStateAndResetSettings()
        {
            Assert.Equal(eFiscalStatus.FiscalMode, _fr.GetFnState().Value);
            Assert.True(_fr.ResetSettings().Success);
            Assert.True(_fr.OpenShift("Иванов", Inn, true, null).Success);
            Assert.Equal("ResetSettings: Смена открыта – операция невозможна", _fr.ResetSettings().Error);
        }

        [Fact]
        public void RegistrationAfterPreRegistrationChecksChangesTheRequisites()
        {
            var form = new FiscalizationForm
            {
                Type = RegistrationType.Reregistration,
                Reason = new[] { 2 },
                Cashier = new RegistrationCashier { Name = "Иванов", Vatin = Inn },
                Device = new RegistrationDevice { RegistrationNumber = "0000000001012345", FnNumber = "9999078900001234", SerialNumber = "0012345678901234" },
                Parameters = new RegistrationParameters { CompanyName = "ООО Ромашка", CompanyInn = "7702345678", InstallAddress = "Москва", TaxationTypes = new[] { eTaxationType.UsnIncome }, FfdVersionEnum = eFfdVersion.ffd1_2 },
                OFD = new RegistrationOfd { Name = "ОФД", Server = "127.0.0.1", Inn = "7704211201", Port = 21101 }
            };
            var check = _fr.PreRegistrationChecks(form);
            Assert.True(check.Success, check.Error);
            Assert.StartsWith("* Для выполнения перерегистрации", check.Error);

            var doc = _fr.Registration(form);
            Assert.True(doc.Success, doc.Error);
            Assert.Equal(2u, doc.FdNumber.Value);
            var info = _fr.GetFullInformation();
            Assert.Equal(("7702345678", eTaxationType.UsnIncome), (info.CompanyInn, info.TaxationType));

            form.Device.FnNumber = "9999078900009999";
            form.Device.SerialNumber = "1";
            Assert.StartsWith("Номер ФН в данных регистрации", _fr.Registration(form).Error);
        }
    }
}
