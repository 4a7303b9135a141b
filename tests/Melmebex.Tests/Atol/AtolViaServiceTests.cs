using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using Melmebex.Core;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Melmebex.Core.Models.Fiscalization;
using Melmebex.FiscalRegister.AtolViaService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmebex.Tests.Atol
{
    /// <summary>
    /// Служба Melmebex.LibraryHandler (DLLs/ рядом с программой) с ККТ АТОЛ на стенде Atol.Drivers10.Fptr.
    /// Каждый тест - своя ККТ (127.0.0.1:порт, её состояние - файл стенда) и свой порт службы (тот же номер)
    /// </summary>
    public abstract class LibraryHandlerTestBase : IDisposable
    {
        private static int s_port = 22200 + Process.GetCurrentProcess().Id % 4 * 20;
        protected readonly int Port = Interlocked.Increment(ref s_port);
        protected readonly FiscalRegisterSettings RegisterSettings;

        protected LibraryHandlerTestBase()
        {
            RegisterSettings = new FiscalRegisterSettings { ConnectionType = eConnectionType.Tcp, IP = "127.0.0.1", Port = Port };
            File.Delete(StateFile);
            File.Delete(InDlls("FnDocsCache.json"));
            // настройки службы: ККТ, которую служба создаёт сама при перезапуске; порт службы - в сохранённых настройках программы
            File.WriteAllText(InDlls("Settings.json"), JsonConvert.SerializeObject(new Settings { FiscalRegisterSettings = RegisterSettings }));
            SettingsDataManager.Settings.CommunicationWebServerPort = Port;
            SettingsDataManager.SaveSettings();
        }

        public virtual void Dispose()
        {
            Assert.True(Wait(() => !ServiceProcesses().Any()), "служба не остановлена");
            File.Delete(StateFile);
            File.Delete(InDlls("Settings.json"));
        }

        protected static string InDlls(string file) => "DLLs/".GetFullPath() + file;

        protected string StateFile => Path.Combine(Path.GetTempPath(), "Atol.Drivers10.Fptr", $"TCP_127.0.0.1_{Port}.json");

        /// <summary>Состояние ККТ стенда: лента, денежный ящик</summary>
        protected JObject Register => JObject.Parse(File.ReadAllText(StateFile));

        internal static bool Wait(Func<bool> condition, int seconds = 30)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>Процессы службы из этого каталога (под Mono имя процесса - mono, поэтому по командной строке)</summary>
        protected static List<Process> ServiceProcesses() => Directory.GetDirectories("/proc")
            .Where(d => int.TryParse(Path.GetFileName(d), out _) && File.Exists(d + "/cmdline") && TryRead(d + "/cmdline").Contains(InDlls("Melmebex.LibraryHandler.exe")))
            .Select(d => TryGetProcess(int.Parse(Path.GetFileName(d)))).Where(p => p != null).ToList();

        private static Process TryGetProcess(int id)
        {
            try { return Process.GetProcessById(id); }
            catch (ArgumentException) { return null; }
        }

        private static string TryRead(string file)
        {
            try { return File.ReadAllText(file); }
            catch (IOException) { return string.Empty; }
        }

        protected bool ServiceListens()
        {
            try
            {
                using (new TcpClient("localhost", Port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Запустить службу отдельно (mono DLLs/Melmebex.LibraryHandler.exe из каталога программы) из процесса sh</summary>
        protected Process StartServiceAlone()
        {
            var process = Process.Start(new ProcessStartInfo("sh", $"-c \"mono {InDlls("Melmebex.LibraryHandler.exe")}; true\"") { UseShellExecute = false });
            Assert.True(Wait(ServiceListens), "служба не запустилась");
            return process;
        }
    }

    /// <summary>
    /// Драйвер АТОЛ через службу так, как его ведёт бизнес-логика: Init(true, настройки) запускает настоящую службу под Mono,
    /// затем вызовы IFiscalRegister идут в неё по HTTP
    /// </summary>
    public class AtolViaServiceTests : LibraryHandlerTestBase
    {
        private const string Inn = "500100732259";
        private IFiscalRegister _fr;

        public AtolViaServiceTests()
        {
            var init = Init();
            Assert.True(init.Result, init.Error);
        }

        private PollDeviceInfo Init()
        {
            _fr?.Dispose();
            Assert.True(Wait(() => !ServiceProcesses().Any()));
            _fr = new AtolFiscalRegisterViaService();
            return _fr.Init(true, RegisterSettings.ToJson(false, false, false, true));
        }

        public override void Dispose()
        {
            _fr.Dispose();
            base.Dispose();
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
                new CheckPosition { Name = "Хлеб", Price = 50m, Quantity = 2m, Tax = eTaxType.Vat10, TaxSum = 9.09m, PaymentMethod = ePaymentMethodType.FullPayment, PaymentObject = ePaymentObject.Product },
                new CheckPosition { Name = "Обувь", Price = 80m, Quantity = 1m, Tax = eTaxType.Vat20, TaxSum = 13.33m, PaymentMethod = ePaymentMethodType.FullPayment, PaymentObject = ePaymentObject.Product }
            },
            Payments = new List<Payment> { new Payment { Method = ePaymentType.CASH, Amount = 100m }, new Payment { Method = ePaymentType.CARD, Amount = 80m } }
        };

        private FiscalRegisterDocumentResult OpenShift() => _fr.OpenShift("Иванов", Inn, true, null);

        [Fact]
        public void InitPingsTheRegisterAndTheServiceStateReachesTheDriver()
        {
            Assert.True(_fr.Ping(true).Result);
            // версия драйвера АТОЛ приходит только через файл состояния службы
            Assert.True(Wait(() => _fr.SoftwareVersion == "10.9.6.0"), _fr.SoftwareVersion);
            Assert.Equal(("АТОЛ", eDeviceStatus.Ready), (_fr.ModelName, _fr.State));
        }

        [Fact]
        public void InitReportsThatThePortIsNotAvailable()
        {
            RegisterSettings.ConnectionType = eConnectionType.Com;
            var init = Init();
            Assert.Equal((false, "open Порт недоступен"), (init.Result, init.Error));
        }

        [Fact]
        public void WithReleaseConnectionEveryOperationConnectsToTheRegisterAgain()
        {
            RegisterSettings.ReleaseConnection = true;
            Assert.True(Init().Result);
            Assert.True(OpenShift().Success);
            Assert.Equal(250m, _fr.CashIncome(250m, "Иванов", Inn).CashBalance);
            Assert.Equal(eShiftState.Opened, _fr.GetFullInformation().ShiftState);
        }

        [Fact]
        public void GetFullInformationReadsTheRegister()
        {
            var info = _fr.GetFullInformation();
            Assert.True(info.Success, info.Error);
            Assert.Equal(("0000000001037151", "9999078902000001", "00106100000001", "7701234567", "ООО Ромашка", "1.2"),
                (info.RegNumber, info.FnNumber, info.SerialNumber, info.CompanyInn, info.CompanyName, info.FfdVersion));
            Assert.Equal((eShiftState.Closed, 1u, 0u, 48u, eTaxationType.Osn), (info.ShiftState.Value, info.FdLastDoc, info.FdUnsendCount, info.LineLength, info.TaxationType));
        }

        [Fact]
        public void OpenShiftOpensTheNextShiftOnceAndTheDeviceErrorReachesTheResult()
        {
            var doc = OpenShift();
            Assert.True(doc.Success, doc.Error);
            Assert.Equal((2u, 1u), (doc.FdNumber.Value, doc.ShiftNumber));
            Assert.False(string.IsNullOrEmpty(doc.FiscalSign));
            Assert.Equal("openShift Смена открыта - операция невозможна", OpenShift().Error);
        }

        [Fact]
        public void RegisterCheckOpensTheShiftMakesTheReceiptAndARetryFindsIt()
        {
            var id = Guid.NewGuid();
            var sale = _fr.RegisterCheck(Check(id)).Single();
            Assert.True(sale.Success, sale.Error);
            Assert.Equal((id, 3u, 1u, 180m, 100m, 80m), (sale.CommandId, sale.FdNumber.Value, sale.ShiftNumber, sale.Total, sale.CashAmount, sale.CardAmount));
            Assert.Equal(100m, sale.CashBalance);

            var results = _fr.RegisterCheck(Check(Guid.NewGuid(), id));
            Assert.Equal(2, results.Count);
            Assert.True(results[0].Success);
            Assert.Equal((id, sale.FdNumber, sale.FiscalSign), (results[1].CommandId, results[1].FdNumber, results[1].FiscalSign));
            Assert.Equal(3u, _fr.GetFullInformation().FdLastDoc);
        }

        [Fact]
        public void ReceiptTheDeviceRefusesIsCancelledAndTheNextOneIsMade()
        {
            // возврат прихода наличными при пустом денежном ящике
            var refund = Check(Guid.NewGuid());
            refund.Type = eReceiptType.SELL_RETURN;
            Assert.Equal("closeReceipt Недостаточно наличности в денежном ящике", _fr.RegisterCheck(refund).Single().Error);
            var sale = _fr.RegisterCheck(Check(Guid.NewGuid())).Single();
            Assert.True(sale.Success, sale.Error);
            Assert.Equal(3u, sale.FdNumber.Value);
        }

        [Fact]
        public void CloseShiftReportsTheShiftTotals()
        {
            Assert.Equal("closeShift Смена закрыта - операция невозможна", _fr.CloseShift("Иванов", Inn, true, null).Error);
            Assert.True(OpenShift().Success);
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
        public void CashIncomeAndOutcomeMoveTheBalance()
        {
            Assert.StartsWith("cashIncome Смена закрыта", _fr.CashIncome(500m, "Иванов", Inn).Error);
            Assert.True(OpenShift().Success);
            Assert.Equal(500m, _fr.CashIncome(500m, "Иванов", Inn).CashBalance);
            Assert.Equal(300m, _fr.CashOutcome(200m, "Иванов", Inn).CashBalance);

            var overdraw = _fr.CashOutcome(1000m, "Иванов", Inn);
            Assert.Equal(("cashOutcome Недостаточно наличности в денежном ящике", 300m), (overdraw.Error, overdraw.CashBalance));
        }

        [Fact]
        public void XReportPrintsTheShiftTotals()
        {
            Assert.True(OpenShift().Success);
            Assert.True(_fr.CashIncome(700m, "Иванов", Inn).Success);
            Assert.True(_fr.XReport().Success);
            var tape = Register["Tape"].Select(l => (string)l).ToList();
            Assert.Contains("X-ОТЧЁТ", tape);
            Assert.Contains(tape, l => l.StartsWith("income: {\"count\":1,\"sum\":700"));
        }

        [Fact]
        public void PrintDocumentByNumberPrintsACopyOfAnExistingDocument()
        {
            Assert.True(_fr.PrintDocumentByNumber(1).Success);
            Assert.Contains("КОПИЯ ДОКУМЕНТА №1", Register["Tape"].Select(l => (string)l));
            Assert.Equal("report Документ не найден в ФН", _fr.PrintDocumentByNumber(2).Error);
        }

        [Fact]
        public void PrintNonFiscalPrintsTextAndBarcode()
        {
            var text = new PrintInfo { Content = "Спасибо за покупку\nЖдём вас снова" };
            var barcode = new PrintInfo { Content = "4600439931256", PrintType = ePrintType.Barcode, BarcodeType = eBarcodeType.EAN13, Cut = true };
            Assert.True(_fr.PrintNonFiscal(new List<PrintInfo> { text, barcode }).Success);
            Assert.Equal(new[] { "НЕФИСКАЛЬНЫЙ ДОКУМЕНТ", "Спасибо за покупку", "Ждём вас снова", "[штрихкод 1: 4600439931256]", "--- отрез ---", "КОНЕЦ НЕФИСКАЛЬНОГО ДОКУМЕНТА" },
                Register["Tape"].Select(l => (string)l));

            barcode.Content = "46004399";
            Assert.Equal("printBarcode Неверные данные штрихкода", _fr.PrintNonFiscal(new List<PrintInfo> { barcode }).Error);
        }

        [Fact]
        public void OpenCashDrawerOpensTheDrawer()
        {
            Assert.True(_fr.OpenCashDrawer().Success);
            Assert.Equal(1, (int)Register["DrawerOpenings"]);
        }

        [Fact]
        public void SetDateTimeSetsTheClockOnlyInAClosedShift()
        {
            var dateTime = DateTime.Now.AddDays(-3);
            var result = _fr.SetDateTime(dateTime);
            Assert.True(result.Success, result.Error);
            Assert.InRange((result.DateTimeKkm.Value - dateTime).TotalSeconds, -1, 5);

            Assert.True(OpenShift().Success);
            Assert.Equal("writeDateTime Смена открыта - операция невозможна", _fr.SetDateTime(DateTime.Now).Error);
        }

        [Fact]
        public void ReportOfdExchangeStatusCountsTheUnsentDocuments()
        {
            Assert.True(OpenShift().Success);
            var report = _fr.ReportOfdExchangeStatus();
            Assert.True(report.Success, report.Error);
            Assert.Equal((3u, 2u, 2u), (report.FdNumber.Value, report.FdUnsendCount.Value, report.FdUnsendFirstNumber.Value));
        }

        [Fact]
        public void GetFnStateAndResetSettings()
        {
            Assert.Equal(eFiscalStatus.FiscalMode, _fr.GetFnState().Value);
            Assert.True(_fr.ResetSettings().Success);
            Assert.True(OpenShift().Success);
            Assert.Equal("initSettings Смена открыта - операция невозможна", _fr.ResetSettings().Error);
        }

        [Fact]
        public void RegistrationAfterPreRegistrationChecksChangesTheRequisites()
        {
            var form = new FiscalizationForm
            {
                Type = RegistrationType.Reregistration,
                Reason = new[] { 2 },
                Print = true,
                Cashier = new RegistrationCashier { Name = "Иванов", Vatin = Inn },
                Device = new RegistrationDevice { RegistrationNumber = "0000000001037151", FnNumber = "9999078902000001", SerialNumber = "00106100000001" },
                Parameters = new RegistrationParameters { CompanyName = "ООО Лютик", CompanyInn = "7702345678", InstallAddress = "Москва", TaxationTypes = new[] { eTaxationType.UsnIncome }, FfdVersion = "1.2" },
                OFD = new RegistrationOfd { Name = "ОФД-2", Server = "ofd2.example", Inn = "7704211201", Port = 21101 }
            };
            Assert.True(_fr.PreRegistrationChecks(form).Success);

            var doc = _fr.Registration(form);
            Assert.True(doc.Success, doc.Error);
            Assert.Equal(2u, doc.FdNumber.Value);
            var info = _fr.GetFullInformation();
            Assert.Equal(("7702345678", "ООО Лютик", "ОФД-2", eTaxationType.UsnIncome), (info.CompanyInn, info.CompanyName, info.OfdName, info.TaxationType));

            form.Type = RegistrationType.Registration;
            Assert.Equal("processJson ККТ уже зарегистрирована", _fr.Registration(form).Error);
        }

        [Fact]
        public void KilledServiceIsRestartedAndCreatesTheRegisterItself()
        {
            Assert.True(OpenShift().Success);
            var id = Guid.NewGuid();
            var sale = _fr.RegisterCheck(Check(id)).Single();
            Assert.True(sale.Success, sale.Error);

            // без кэша чеков служба после перезапуска ищет чек в ФН по реквизиту 1084/1086
            File.Delete(InDlls("FnDocsCache.json"));
            var killed = ServiceProcesses().Single();
            killed.Kill();
            Assert.True(Wait(() => ServiceProcesses().Any(p => p.Id != killed.Id) && ServiceListens()), "служба не перезапущена");

            var results = _fr.RegisterCheck(Check(Guid.NewGuid(), id));
            Assert.Equal((id, sale.FdNumber, sale.Total), (results.Last().CommandId, results.Last().FdNumber, results.Last().Total));
            var info = _fr.GetFullInformation();
            Assert.Equal((eShiftState.Opened, 1u, 3u), (info.ShiftState.Value, info.ShiftNumber, info.FdLastDoc));
        }

        [Fact]
        public void ServiceWithoutARegisterAnswers503AndTheDriverInitialisesItAgain()
        {
            Assert.True(Singleton<CommunicationServiceManager>.Instance.Stop());
            Assert.True(Wait(() => !ServiceProcesses().Any()));
            // служба запущена заново без имени устройства (как после обновления): кассы в ней нет
            var service = StartServiceAlone();
            try
            {
                var report = _fr.XReport();
                Assert.True(report.Success, report.Error);
                Assert.Equal("0000000001037151", report.RegNumber);
            }
            finally
            {
                service.Kill();
            }
        }

        [Fact]
        public void DisposeDisconnectsTheRegisterAndStopsTheService()
        {
            var log = Directory.GetFiles(InDlls("Logs")).OrderBy(File.GetLastWriteTime).Last();
            var logLength = new FileInfo(log).Length;
            _fr.Dispose();
            Assert.True(Wait(() => !ServiceProcesses().Any()));
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(logLength, SeekOrigin.Begin);
                Assert.Contains("Команда Disconnect", reader.ReadToEnd());
            }
        }
    }

    /// <summary>
    /// Программа службы, запущенная отдельно: `mono DLLs/Melmebex.LibraryHandler.exe` из каталога программы
    /// </summary>
    public class LibraryHandlerProgramTests : LibraryHandlerTestBase
    {
        [Fact]
        public void StartedAloneItAnswersKktCommandAndExitsWithTheProgramThatStartedIt()
        {
            var parent = StartServiceAlone();
            using (var client = new HttpClient())
            try
            {
                // как WebApiClient программы: без keep-alive (ответ службы закрывает соединение)
                client.DefaultRequestHeaders.ConnectionClose = true;
                HttpResponseMessage Post(string path, eCommandType type, object data) =>
                    client.PostAsync($"http://localhost:{Port}/{path}", new StringContent(JsonConvert.SerializeObject(new CommunicationServiceRequest(type, data)), Encoding.UTF8)).Result;

                Assert.Equal(HttpStatusCode.ServiceUnavailable, Post("kkt_command", eCommandType.IsDeviceAvaliable, true).StatusCode);
                var init = Post("kkt_command", eCommandType.SetFiscalRegisterSettings, RegisterSettings);
                Assert.Equal(HttpStatusCode.OK, init.StatusCode);
                Assert.True(JsonConvert.DeserializeObject<PollDeviceInfo>(init.Content.ReadAsStringAsync().Result).Result);
                var status = Post("kkt_command", eCommandType.GetFullStatusInformation, false);
                Assert.Equal("0000000001037151", JsonConvert.DeserializeObject<FullStatus>(status.Content.ReadAsStringAsync().Result).RegNumber);
                Assert.Equal(HttpStatusCode.NotFound, Post("Commands", eCommandType.IsDeviceAvaliable, true).StatusCode);
            }
            finally
            {
                // программа, запустившая службу, завершилась: служба завершается сама (проверяет Dispose)
                parent.Kill();
            }
        }
    }
}
