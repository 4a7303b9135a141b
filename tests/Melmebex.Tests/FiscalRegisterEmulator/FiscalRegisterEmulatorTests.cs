using System;
using System.Collections.Generic;
using System.Linq;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.Emulator;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.FiscalRegister.Emulator;
using Xunit;

namespace Melmebex.Tests.FiscalRegisterEmulator
{
    /// <summary>
    /// Эмулятор ФР так, как его ведёт бизнес-логика: Init(true, сохранённые настройки), затем вызов IFiscalRegister
    /// </summary>
    public class FiscalRegisterEmulatorTests : IDisposable
    {
        private readonly Melmebex.FiscalRegister.Emulator.FiscalRegisterEmulator _emulator = new Melmebex.FiscalRegister.Emulator.FiscalRegisterEmulator();
        private readonly List<string> _printed = new List<string>();
        private readonly IFiscalRegister _fr;

        public FiscalRegisterEmulatorTests()
        {
            var settings = new FiscalRegisterSettings
            {
                EmulatorSettings = new FiscalRegisterEmulatorSettings
                {
                    SerialNumber = "0001", FnNumber = "9999078900001", CompanyName = "ООО Ромашка", CompanyInn = "7700000000",
                    FdUnsendCount = 3, FdUnsendFrom = new DateTime(2026, 1, 2), FfdVersionKkm = "1.2", LineLength = 42
                }
            };
            _emulator.ReceipPrinted += (s, e) => { if (e.Print) _printed.Add(e.Data); };
            _fr = _emulator;
            Assert.True(_fr.Init(true, settings.ToJson(false, false, false, true)).Result);
        }

        public void Dispose() => _fr.Dispose();

        private static RegisterCheckInfo Check(params (ePaymentType method, decimal amount)[] payments) => new RegisterCheckInfo
        {
            Id = Guid.NewGuid(),
            CashierName = "Иванов",
            Positions = new List<CheckPosition>
            {
                new CheckPosition { Name = "Хлеб", Price = 50m, Quantity = 2m },
                new CheckPosition { Name = "Молоко", Price = 80m, Quantity = 1m }
            },
            Payments = payments.Select(p => new Payment { Method = p.method, Amount = p.amount }).ToList()
        };

        [Fact]
        public void PingAndFullInformationReportSeededState()
        {
            Assert.True(_fr.Ping().Result);
            var info = _fr.GetFullInformation();
            Assert.True(info.Success);
            Assert.Equal(("0001", "9999078900001", eShiftState.Closed, 3u, 3u), (info.SerialNumber, info.FnNumber, info.ShiftState.Value, info.FdLastDoc, info.FdUnsendCount));
            Assert.Equal(eDeviceStatus.Ready, _fr.State);
            Assert.Equal(MagicConstants.Emulator, _fr.Name);
        }

        [Fact]
        public void OpenShiftMakesFiscalDocumentAndRefusesSecondOpen()
        {
            var opened = _fr.OpenShift("Иванов", null, true, null);

            Assert.True(opened.Success, opened.Error);
            Assert.Equal((4u, 1u), (opened.FdNumber.Value, opened.ShiftNumber));
            Assert.Contains("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ", Assert.Single(_printed));
            Assert.Equal(eShiftState.Opened, _fr.GetFullInformation().ShiftState);
            Assert.Equal("Смена уже открыта", _fr.OpenShift("Иванов", null, true, null).Error);
        }

        [Fact]
        public void RegisterCheckPaidCashAndCardKeepsTotalsAndCash()
        {
            _fr.OpenShift("Иванов", null, false, null);
            var info = Check((ePaymentType.CASH, 100m), (ePaymentType.CARD, 80m));

            var sale = Assert.Single(_fr.RegisterCheck(info));

            Assert.True(sale.Success, sale.Error);
            Assert.Equal((info.Id, 180m, 100m, 80m, 5u), (sale.CommandId, sale.Total, sale.CashAmount, sale.CardAmount, sale.FdNumber.Value));
            Assert.Equal(100m, _fr.GetFullInformation().CashBalance);
            Assert.Contains("Молоко", _printed.Last());
            Assert.Same(sale, Assert.Single(_fr.RegisterCheck(new RegisterCheckInfo { RetryForCommands = new List<Guid> { info.Id } })));
        }

        [Theory]
        [InlineData(true, 100, "Сумма платежей по чеку")]
        [InlineData(false, 180, "Смена закрыта")]
        public void RegisterCheckIsRefusedWithoutFiscalDocument(bool openShift, int paid, string error)
        {
            if (openShift)
                _fr.OpenShift("Иванов", null, false, null);
            var sale = Assert.Single(_fr.RegisterCheck(Check((ePaymentType.CASH, paid))));

            Assert.StartsWith(error, sale.Error);
            Assert.Equal(openShift ? 4u : 3u, _fr.GetFullInformation().FdLastDoc);
        }

        [Fact]
        public void CloseShiftReturnsShiftTotalsAndRefusesClosedShift()
        {
            _fr.OpenShift("Иванов", null, false, null);
            _fr.CashIncome(500m, "Иванов", null);
            _fr.RegisterCheck(Check((ePaymentType.CASH, 180m)));

            var closed = _fr.CloseShift("Иванов", null, true, null);

            Assert.True(closed.Success, closed.Error);
            Assert.Equal((1, 180m, 180m, 500m), (closed.ShiftOperations.ReceiptSell.Count.Value, closed.ShiftOperations.ReceiptSell.Sum.Value, closed.ShiftOperations.ReceiptSell.CashAmount.Value, closed.ShiftOperations.CashIncome.Sum.Value));
            Assert.Equal(6u, closed.FdNumber);
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", _printed.Last());
            Assert.Equal("Смена уже закрыта", _fr.CloseShift("Иванов", null, true, null).Error);
        }

        [Fact]
        public void CashIncomeAndOutcomeMoveCashAndOutcomeCannotExceedIt()
        {
            _fr.OpenShift("Иванов", null, false, null);

            Assert.True(_fr.CashIncome(100m, "Иванов", null).Success);
            Assert.Equal(70m, _fr.CashOutcome(30m, "Иванов", null).CashBalance);
            Assert.StartsWith("Недостаточно наличных", _fr.CashOutcome(71m, "Иванов", null).Error);
            Assert.Equal(new[] { "ВНЕСЕНИЕ", "ВЫПЛАТА" }, _printed.Select(p => p.Contains("ВНЕСЕНИЕ") ? "ВНЕСЕНИЕ" : "ВЫПЛАТА"));
        }

        [Fact]
        public void XReportPrintsShiftTotals()
        {
            var result = _fr.XReport();

            Assert.True(result.Success);
            Assert.Contains("X-ОТЧЕТ", Assert.Single(_printed));
            Assert.Contains("НАЛИЧНЫХ В КАССЕ", _printed[0]);
        }

        [Fact]
        public void PrintDocumentByNumberPrintsCopyOfExistingDocumentOnly()
        {
            var opened = _fr.OpenShift("Иванов", null, true, null);

            Assert.True(_fr.PrintDocumentByNumber(opened.FdNumber.Value).Success);
            Assert.EndsWith(_printed[0], _printed[1]);
            Assert.Contains("КОПИЯ", _printed[1]);
            Assert.Equal("Документ №99 не найден в ФН", _fr.PrintDocumentByNumber(99).Error);
        }

        [Fact]
        public void PrintNonFiscalPrintsTextAndBarcodeWithinLineLength()
        {
            var result = _fr.PrintNonFiscal(new List<PrintInfo>
            {
                new PrintInfo { Content = string.Join(" ", Enumerable.Repeat("слово", 20)), WrapType = eWrapType.ByWords },
                new PrintInfo { Content = "4601234567893", PrintType = ePrintType.Barcode, BarcodeType = eBarcodeType.EAN13, Cut = true }
            });

            Assert.True(result.Success);
            var lines = Assert.Single(_printed).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.True(lines.Length > 3 && lines.All(l => l.Length <= 42));
            Assert.Contains(lines, l => l.Contains("4601234567893"));
            Assert.Equal("Нет данных для печати", _fr.PrintNonFiscal(new List<PrintInfo>()).Error);
        }

        [Fact]
        public void SetDateTimeMovesClockOnClosedShiftAndResetSettingsRestoresIt()
        {
            Assert.True(_fr.OpenCashDrawer().Success);
            var result = _fr.SetDateTime(new DateTime(2030, 5, 1, 12, 0, 0));

            Assert.True(result.Success, result.Error);
            Assert.Equal(2030, _fr.GetFullInformation().DateTimeKkm.Value.Year);
            Assert.StartsWith("Разница во времени", _fr.OpenShift("Иванов", null, false, new CheckTimeDifferenceInfo { BlockAfter = 60 }).Error);
            Assert.True(_fr.ResetSettings().Success);
            Assert.Equal(DateTime.Now.Year, _fr.GetFullInformation().DateTimeKkm.Value.Year);
            _fr.OpenShift("Иванов", null, false, null);
            Assert.StartsWith("Нельзя изменить дату и время", _fr.SetDateTime(DateTime.Now).Error);
        }

        [Fact]
        public void ReportOfdExchangeStatusCountsUnsentDocuments()
        {
            var report = _fr.ReportOfdExchangeStatus();

            Assert.True(report.Success, report.Error);
            Assert.Equal((4u, 1u, new DateTime(2026, 1, 2), 4u), (report.FdUnsendCount.Value, report.FdUnsendFirstNumber.Value, report.FdUnsendFirstAt.Value, report.FdNumber.Value));
            Assert.Contains("ОТЧЕТ О ТЕКУЩЕМ СОСТОЯНИИ РАСЧЕТОВ", Assert.Single(_printed));
        }

        [Fact]
        public void RegistrationAfterPreRegistrationChecksPutsFnInFiscalMode()
        {
            var form = new FiscalizationForm
            {
                Type = RegistrationType.Registration,
                Print = true,
                Device = new RegistrationDevice { SerialNumber = "0001", FnNumber = "9999078900001", RegistrationNumber = "0000000001012345" },
                Parameters = new RegistrationParameters { CompanyName = "ООО Лютик", CompanyInn = "7711111111", FfdVersion = "1.2" },
                OFD = new RegistrationOfd { Name = "ОФД", Inn = "7704211201" }
            };
            Assert.Equal(eFiscalStatus.ReadyForFiscalization, _fr.GetFnState().Value);
            Assert.True(_fr.PreRegistrationChecks(form).Success);

            var registered = _fr.Registration(form);

            Assert.True(registered.Success, registered.Error);
            Assert.Equal(("0000000001012345", "ООО Лютик"), (registered.RegNumber, _fr.GetFullInformation().CompanyName));
            Assert.Contains("ОТЧЕТ О РЕГИСТРАЦИИ", Assert.Single(_printed));
            Assert.Equal(eFiscalStatus.FiscalMode, _fr.GetFnState().Value);
            Assert.Equal("ККТ уже зарегистрирована", _fr.Registration(form).Error);
            form.Device.FnNumber = "1";
            Assert.StartsWith("Номер ФН", _fr.PreRegistrationChecks(form).Error);
        }
    }
}
