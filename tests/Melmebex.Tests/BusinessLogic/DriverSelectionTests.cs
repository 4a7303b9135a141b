using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Melmebex.Core.Enums;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmebex.Tests.BusinessLogic
{
    /// <summary>
    /// Каждый драйвер выбирается по сохранённому имени (MagicConstants) и выполняет команду против стенда своего устройства
    /// </summary>
    public class DriverSelectionTests
    {
        private const int StandInPort = 22590;

        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        /// <summary>
        /// Программа-стенд из папки тестов: первая строка её вывода - адрес или готовность, конец ввода - остановка
        /// </summary>
        private sealed class StandIn : IDisposable
        {
            private readonly Process _process;

            public StandIn(string exe, string arguments = "")
            {
                _process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {arguments}")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                });
                FirstLine = _process.StandardOutput.ReadLine();
            }

            public string FirstLine { get; }

            public void Dispose()
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000))
                    _process.Kill();
                _process.Dispose();
            }
        }

        /// <summary>
        /// Запуск программы с выбранным устройством и результат одной команды
        /// </summary>
        private static JObject Run(string name, Action<Settings> select, object command, Action<CashboxRun> prepare)
        {
            using (var run = new CashboxRun())
            {
                select(run.Settings);
                prepare?.Invoke(run);
                run.Start();

                var result = run.Result(command);

                Assert.True("Success" == (string)result?["status"], name + ": " + result);
                return result;
            }
        }

        /// <summary>
        /// Опрос ККТ: системы налогообложения и признак агента уходят в облако именами своих перечислений
        /// </summary>
        private static void KKMPoll(string name, FiscalRegisterSettings settings, string taxationAndAgent, Action<CashboxRun> prepare = null)
        {
            var result = Run(name, s => { s.SelectedFiscalRegister = name; s.FiscalRegisterSettings = settings; }, new { command = "KKMPoll" }, prepare);
            Assert.False(string.IsNullOrEmpty((string)result["modelName"]), name + ": " + result);
            Assert.NotEqual("Эмулятор ФР", (string)result["modelName"]);
            Assert.Equal(taxationAndAgent, result["taxationType"] + " / " + result["agentSign"]);
        }

        private static void CardPay(string name, BankProcessingSettings settings, Action<CashboxRun> prepare = null)
        {
            var result = Run(name, s => { s.SelectedBankProcessing = name; s.BankProcessingSettings = settings; }, new { command = "CardPay", amount = 25.5m, type = "Sale", printSlip = 0 }, prepare);
            Assert.False(string.IsNullOrEmpty((string)result["slip"]), name);
        }

        /// <summary>
        /// Последовательный порт: ссылка COM1 в рабочей папке программы ведёт на псевдотерминал стенда
        /// </summary>
        private static void Link(StandIn device, CashboxRun run) => Assert.Equal(0, symlink(device.FirstLine, Path.Combine(run.Folder, nameof(eCOMPort.COM1))));

        [Fact]
        public void EachRealDriver_SelectableBySavedName()
        {
            KKMPoll(MagicConstants.ShtrihM, new FiscalRegisterSettings { ConnectionType = eConnectionType.TCP, IP = "127.0.0.1", Port = StandInPort }, "Osn / Undefined");

            // ATOL через службу LibraryHandler (DLLs/): порт службы только в настройках программы
            KKMPoll(MagicConstants.AtolViaService, new FiscalRegisterSettings { ConnectionType = eConnectionType.Tcp, IP = "127.0.0.1", Port = StandInPort }, "Osn / ",
                run => run.Settings.CommunicationWebServerPort = StandInPort + 1);

            using (new StandIn("MercuryKkmService.exe", StandInPort.ToString()))
                KKMPoll(MagicConstants.Mercury, new FiscalRegisterSettings { ConnectionType = eConnectionType.TCP, IP = "127.0.0.1", Port = StandInPort, SerialPort = eCOMPort.COM3, Baud = eBaudValues.B115200 }, "Osn, UsnIncome / CommissionAgent");

            using (var printer = new StandIn("VikiPrintDevice.exe"))
                KKMPoll(MagicConstants.VikiPrint, new FiscalRegisterSettings { SerialPort = eCOMPort.COM1 }, "Osn, UsnIncome / Undefined", run => Link(printer, run));

            // Терминалы с COM-драйвером (его стенд в папке программы)
            CardPay(MagicConstants.InPas, new BankProcessingSettings { TerminalId = "10000001" });
            CardPay(MagicConstants.PBF, new BankProcessingSettings { TerminalId = "20000001" });
            // UCS: стенд UCS_MA читает папку MacOS рядом с ConnectionFilePath; Сбербанк: библиотека-заменитель и EndpointData.txt в папке программы
            CardPay(MagicConstants.UCS, new BankProcessingSettings(), run =>
            {
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(run.Folder, "MacOS")).FullName, "software.ini"), "TerminalID=00451278\nLink=1\n");
                run.Settings.BankProcessingSettings.ConnectionFilePath = Path.Combine(run.Folder, "LOGS");
            });
            CardPay(MagicConstants.Sberbank, new BankProcessingSettings(), run => run.Settings.BankProcessingSettings.ConnectionFilePath = Path.Combine(run.Folder, "ComSettings.ini"));

            using (new StandIn("SelnevelTerminal.exe", StandInPort.ToString()))
                CardPay(MagicConstants.Selnevel, new BankProcessingSettings { ConnectionType = eConnectionType.TCP, IP = "127.0.0.1", Port = StandInPort });

            using (var terminal = new StandIn("SyvenexTerminal.exe"))
                CardPay(MagicConstants.Syvenex, new BankProcessingSettings { SerialPort = eCOMPort.COM1 }, run => Link(terminal, run));
        }
    }
}
