using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmebex.Tests.BusinessLogic
{
    /// <summary>
    /// Программа с эмуляторами ФР и банковского терминала, запущенная один раз на все тесты класса
    /// </summary>
    public sealed class EmulatorCashbox : IDisposable
    {
        public EmulatorCashbox()
        {
            Run.Start();
        }

        public CashboxRun Run { get; } = new CashboxRun();

        public void Dispose() => Run.Dispose();
    }

    /// <summary>
    /// Удалённые команды облачного API, выполненные бизнес-логикой на эмуляторах и отправленные обратно.
    /// Состояние эмулятора общее для тестов класса: каждый тест сам готовит нужную смену
    /// </summary>
    public class RemoteCommandTests : IClassFixture<EmulatorCashbox>
    {
        private readonly CashboxRun _run;

        public RemoteCommandTests(EmulatorCashbox cashbox)
        {
            _run = cashbox.Run;
        }

        private static readonly object OpenShift = new { command = "OpenShift", cashierName = "Иванов И.И." };
        private static readonly object CloseShift = new { command = "CloseShift", cashierName = "Иванов И.И." };

        private static void Success(JObject result)
        {
            Assert.NotNull(result);
            Assert.True("Success" == (string)result["status"], result.ToString());
        }

        private static void Error(JObject result, string error, string status = "Error")
        {
            Assert.NotNull(result);
            Assert.Equal(status, (string)result["status"]);
            Assert.Contains(error, (string)result["errorMessage"]);
        }

        [Fact]
        public void KKMPoll_PostsRegisterInfo()
        {
            var result = _run.Result(new { command = "KKMPoll" });

            Success(result);
            Assert.Equal(CashboxRun.SerialNumber, (string)result["serialNumber"]);
            Assert.Equal("Эмулятор ФР", (string)result["modelName"]);
            Assert.Equal("ООО Ромашка", (string)result["companyName"]);
        }

        [Fact]
        public void OpenShift_OpensNextShiftWithCashier()
        {
            var before = _run.Run(CloseShift, new { command = "KKMPoll" })[1];
            var printed = _run.OutputCount;

            var result = _run.Result(new { command = "OpenShift", cashierName = "Петрова А.А.", print = true });

            Success(result);
            Assert.Equal((int)before["shiftNumber"] + 1, (int)result["shiftNumber"]);
            Assert.Equal((int)before["FdLastDoc"] + 1, (int)result["fdNumber"]);
            Assert.Contains(_run.Printed(printed), p => p.Contains("ОТЧЕТ ОБ ОТКРЫТИИ СМЕНЫ") && p.Contains("Петрова А.А."));
        }

        [Fact]
        public void CloseShift_PostsShiftTotals()
        {
            var results = _run.Run(CloseShift, OpenShift, new { command = "CashIn", amount = 70 }, CloseShift);

            Success(results[3]);
            Assert.Equal((int)results[1]["shiftNumber"], (int)results[3]["shiftNumber"]);
            Assert.Equal(70m, (decimal)results[3]["shiftOperations"]["cashIncome"]["sum"]);
        }

        [Fact]
        public void RegisterSale_TwoPositionsPaidByCashAndCard()
        {
            var results = _run.Run(OpenShift, new
            {
                command = "RegisterSale",
                type = "SELL",
                CashierName = "Иванов И.И.",
                positions = new[]
                {
                    new { name = "Хлеб", price = 45.50m, quantity = 2m, tax = "VAT20" },
                    new { name = "Молоко", price = 89.00m, quantity = 1m, tax = "VAT10" }
                },
                payments = new[] { new { method = "CASH", amount = 100m }, new { method = "CARD", amount = 80m } }
            });

            Success(results[1]);
            Assert.Equal(100m, (decimal)results[1]["cashAmount"]);
            Assert.Equal(80m, (decimal)results[1]["cashlessAmount"]);
            Assert.True((int)results[1]["fdNumber"] > 0);
            Assert.False(string.IsNullOrEmpty((string)results[1]["fdSign"]));
        }

        [Fact]
        public void XReport_IsPrinted()
        {
            var printed = _run.OutputCount;

            Success(_run.Result(new { command = "XReport" }));

            Assert.Contains(_run.Printed(printed), p => p.Contains("X-ОТЧЕТ"));
        }

        [Fact]
        public void CashInAndCashOut_ChangeCashBalance()
        {
            var results = _run.Run(OpenShift, new { command = "CashIn", amount = 500, cashierName = "Иванов И.И." }, new { command = "CashOut", amount = 200.5, cashierName = "Иванов И.И." });

            Success(results[1]);
            Success(results[2]);
            Assert.Equal((decimal)results[1]["cashBalance"] - 200.5m, (decimal)results[2]["cashBalance"]);
        }

        [Fact]
        public void PrintCheck_PrintsCopyOfDocument()
        {
            var opened = _run.Run(CloseShift, new { command = "OpenShift", cashierName = "Сидоров С.С." })[1];
            var printed = _run.OutputCount;

            Success(_run.Result(new { command = "PrintCheck", fdNumber = (int)opened["fdNumber"] }));

            Assert.Contains(_run.Printed(printed), p => p.Contains("КОПИЯ") && p.Contains("Сидоров С.С."));
        }

        [Fact]
        public void PrintNonFiscal_PrintsTextAndEndsProcessing()
        {
            var printed = _run.OutputCount;

            Success(_run.Result(new { command = "PrintNonFiscal", text = "Спасибо за покупку!\nЖдём вас снова", alignment = "Center", wrap = "WrapString" }));

            Assert.Contains(_run.Printed(printed), p => string.Join("|", p.Split('\n').Select(l => l.Trim())).Contains("Спасибо за покупку!|Ждём вас снова|"));
            _run.Send("processing");
            Assert.Equal("False", _run.WaitFor("processing", printed));
        }

        [Fact]
        public void PrintSlip_PrintsBarcodeAndRefusesBadBarcode()
        {
            var printed = _run.OutputCount;

            var results = _run.Run(
                new { command = "PrintSlip", items = new object[] { new { type = "SimpleText", content = "Купон" }, new { type = "Barcode", content = "4006381333931", barcodeType = "EAN13", cut = true } } },
                new { command = "PrintSlip", items = new[] { new { type = "Barcode", content = "40063813", barcodeType = "EAN13" } } });

            Success(results[0]);
            Assert.Contains(_run.Printed(printed), p => p.Contains("Купон") && p.Contains("[EAN13: 4006381333931]"));
            Error(results[1], "40063813", "Failed");
            _run.Send("processing");
            Assert.Equal("False", _run.WaitFor("processing", printed));
        }

        [Fact]
        public void OpenCashDrawer_Succeeds()
        {
            Success(_run.Result(new { command = "OpenCashDrawer" }));
        }

        [Fact]
        public void SetDateTime_SetsRegisterClock()
        {
            var time = DateTime.Now.AddHours(3);

            var result = _run.Run(CloseShift, new { command = "SetDateTime", dateTime = time })[1];

            Success(result);
            Assert.InRange((DateTime)result["dateTimeKkm"], time.AddSeconds(-5), time.AddSeconds(5));
        }

        [Fact]
        public void AcquiringReportState_PostsUnsentDocuments()
        {
            var result = _run.Result(new { command = "AcquiringReportState" });

            Success(result);
            Assert.True((int)result["fdUnsendCount"] > 0);
            Assert.Equal((int)result["fdNumber"] - (int)result["fdUnsendCount"] + 1, (int)result["fdUnsendFirstNumber"]);
        }

        [Fact]
        public void CardPay_PostsTransactionAndPrintsSlipOnRegister()
        {
            var printed = _run.OutputCount;

            var result = _run.Result(new { command = "CardPay", amount = 123.45m, type = "Sale", printSlip = 2 });

            Success(result);
            var rrn = (string)result["rrn"];
            Assert.Contains(rrn, (string)result["slip"]);
            Assert.Contains("123.45", (string)result["slip"]);
            Assert.Equal(CashboxRun.SerialNumber, (string)result["serialNumber"]);
            Assert.NotNull(_run.WaitFor("printed", printed));
            // слип печатается строками терминала, как он их дал
            Assert.Equal(2, _run.Printed(printed).Sum(p => p.Split(new[] { (string)result["slip"] }, StringSplitOptions.None).Length - 1));
        }

        [Fact]
        public void CancelAndRefundCardPay_UseTheSaleRrn()
        {
            var sale = _run.Result(new { command = "CardPay", amount = 300m, type = "Sale", printSlip = 0 });
            var rrn = (string)sale["rrn"];

            var results = _run.Run(
                new { command = "CancelCardPay", amount = 300m, initialAmount = 300m, rrn, authorizationCode = (string)sale["authorizationCode"], printSlip = 0 },
                new { command = "RefundCardPay", amount = 100m, initialAmount = 300m, rrn, printSlip = 0 });

            Success(results[0]);
            Assert.Equal(rrn, (string)results[0]["rrn"]);
            Assert.Equal((string)sale["authorizationCode"], (string)results[0]["authorizationCode"]);
            Success(results[1]);
            Assert.Equal(rrn, (string)results[1]["rrn"]);
        }

        [Fact]
        public void ZReport_PostsReconciliationSlip()
        {
            var result = _run.Result(new { command = "ZReport", type = "Full", printSlip = 0 });

            Success(result);
            Assert.False(string.IsNullOrEmpty((string)result["slip"]));
        }

        [Fact]
        public void UnknownCommand_PostedAsErrorWithItsId()
        {
            var result = _run.Result(new { command = "BrewCoffee" });

            Error(result, "Этот тип команд еще не поддерживается.");
        }

        [Fact]
        public void CommandWithWrongFieldType_KeptByIdAndOthersStillSent()
        {
            var results = _run.Run(new { command = "CashIn", amount = "сто рублей" }, new { command = "KKMPoll" });

            Assert.NotNull(results[0]);
            Assert.Equal("Error", (string)results[0]["status"]);
            Success(results[1]);
        }

        [Fact]
        public void CommandThatThrows_ResultsOfEarlierCommandsStillSent()
        {
            var poll = Guid.NewGuid();
            _run.Api.QueueCommand(new JObject { ["command"] = "KKMPoll", ["id"] = poll }.ToString());
            _run.Api.QueueCommand(new JObject { ["command"] = "PrintNonFiscalSlip", ["id"] = Guid.NewGuid() }.ToString());
            if (_run.Settings.UseWebServer)
                _run.Pull();

            Success(_run.Api.WaitForResult(poll, TimeSpan.FromSeconds(30)));
        }
    }
}
