using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CloudApi;
using Melmebex.Core.Enums.Devices.Emulator;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.Emulator;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmebex.Tests.BusinessLogic
{
    /// <summary>
    /// Один запуск программы: папка программы со сборкой бизнес-логики и Updater, сохранённые настройки,
    /// облачный API (заглушка) и процесс, который запускает бизнес-логику так, как это делает Cashbox
    /// </summary>
    public sealed class CashboxRun : IDisposable
    {
        public const string Token = "cashbox-token-0001";
        public const string SerialNumber = "0499000000012345";

        /// <summary>
        /// Старт Cashbox: Singleton MelmebexBusinessLogic.Init(), подписки на события; события выводятся в stdout,
        /// строки stdin - команды интерфейса (update, processing), конец stdin - выход
        /// </summary>
        private const string CashboxStart = @"
using System;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Core.Helpers;
using Newtonsoft.Json;

public static class Program
{
    public static void Main()
    {
        var logic = Singleton<MelmebexBusinessLogic>.Instance;
        logic.Init();
        logic.EmulatorResultReceived += (s, e) => Console.WriteLine(""printed "" + JsonConvert.SerializeObject(e.Data ?? e.Error));
        logic.UpdateManager.NewUpdateAvailable += (s, e) => Console.WriteLine(""update "" + e.Version + "" "" + e.ShowDialog);
        Console.WriteLine(""ready"");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line == ""update"")
                Console.WriteLine(""updating "" + logic.UpdateManager.StartForcedUpdate());
            if (line == ""processing"")
                Console.WriteLine(""processing "" + logic.RemoteCommandWorker.IsCommandProcessing);
        }
        logic.Dispose();
    }
}";

        private static int _nextPort = 22400;

        private readonly List<string> _output = new List<string>();
        private Process _process;

        public CashboxRun(bool useWebServer = true)
        {
            Folder = Directory.CreateDirectory(Path.Combine(Root, "app")).FullName;
            ApiPort = Interlocked.Add(ref _nextPort, 2) - 2;
            Settings = new Settings
            {
                Connection = $"http://127.0.0.1:{ApiPort}",
                Token = Token,
                UseWebServer = useWebServer,
                WebServerPort = ApiPort + 1,
                SelectedFiscalRegister = MagicConstants.Emulator,
                SelectedBankProcessing = MagicConstants.Emulator,
                FiscalRegisterSettings = new FiscalRegisterSettings
                {
                    EmulatorSettings = new FiscalRegisterEmulatorSettings
                    {
                        SerialNumber = SerialNumber, RegNumber = "0000000001012345", FnNumber = "9960440300123456",
                        CompanyInn = "7701234567", CompanyName = "ООО Ромашка", InstallAdress = "Москва, ул. Тверская, 1", LineLength = 42
                    }
                },
                BankProcessingSettings = new BankProcessingSettings
                {
                    EmulatorSettings = new BankProcessingEmulatorSettings
                    {
                        Organization = "ООО Ромашка", INN = "7701234567", Terminal = "T0000001", Merchant = "M001", LineLength = 36,
                        TransactionAction = eBankProcessingEmulatorAction.Success
                    }
                }
            };

            var build = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(build).Where(f => !Path.GetFileName(f).StartsWith("xunit")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            // Updater/ и DLLs/ (служба LibraryHandler), которые сборка кладёт рядом с программой
            foreach (var folder in Directory.GetDirectories(build))
            {
                Directory.CreateDirectory(Path.Combine(Folder, Path.GetFileName(folder)));
                foreach (var file in Directory.GetFiles(folder))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(folder), Path.GetFileName(file)));
            }

            var parameters = new CompilerParameters(new[] { "System.dll", "Melmebex.BusinessLogic.dll", "Melmebex.Core.dll", "Newtonsoft.Json.dll" }
                .Select(r => r == "System.dll" ? r : Path.Combine(Folder, r)).ToArray(), Path.Combine(Folder, Consts.APP_EXE_NAME))
            { GenerateExecutable = true };
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(parameters, CashboxStart);
            Assert.False(compiled.Errors.HasErrors, string.Join(Environment.NewLine, compiled.Errors.Cast<CompilerError>()));

            Api = new CloudApiServer(ApiPort, Token, Path.Combine(Root, "api"));
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "melmebex-cashbox-" + Guid.NewGuid().ToString("N"));

        public string Folder { get; }

        /// <summary>
        /// Временная папка системы для программы и запущенного ею Updater
        /// </summary>
        public string TempFolder => Path.Combine(Root, "tmp");

        public int ApiPort { get; }

        /// <summary>
        /// Настройки, которые будут сохранены перед стартом
        /// </summary>
        public Settings Settings { get; }

        public CloudApiServer Api { get; private set; }

        /// <summary>
        /// Сохранить настройки (как SettingsDataManager.SaveSettings) и запустить программу
        /// </summary>
        public void Start()
        {
            File.WriteAllText(Path.Combine(Folder, Consts.SETTINGS_FILE_NAME), JsonConvert.SerializeObject(Settings, Formatting.Indented));
            var info = new ProcessStartInfo("mono", "--debug " + Consts.APP_EXE_NAME)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(TempFolder).FullName;
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                    lock (_output)
                        _output.Add(e.Data);
            };
            _process.BeginOutputReadLine();
            Assert.NotNull(WaitFor("ready"));
        }

        /// <summary>
        /// Остановить облачный API и запустить его снова на том же порту
        /// </summary>
        public void StopApi() => Api.Dispose();

        public void StartApi() => Api = new CloudApiServer(ApiPort, Token, Path.Combine(Root, "api"));

        public int OutputCount
        {
            get { lock (_output) return _output.Count; }
        }

        /// <summary>
        /// Первая строка вывода программы с этим началом, начиная со строки from
        /// </summary>
        public string WaitFor(string prefix, int from = 0, int seconds = 30)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(50))
            {
                lock (_output)
                {
                    var line = _output.Skip(from).FirstOrDefault(l => l.StartsWith(prefix));
                    if (line != null)
                        return line.Substring(prefix.Length).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Тексты, напечатанные эмулятором ФР, начиная со строки from
        /// </summary>
        public List<string> Printed(int from)
        {
            lock (_output)
                return _output.Skip(from).Where(l => l.StartsWith("printed ")).Select(l => JsonConvert.DeserializeObject<string>(l.Substring(8))).ToList();
        }

        public void Send(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>
        /// Код завершения программы (null - не завершилась за это время)
        /// </summary>
        public int? ExitCode(int seconds) => _process.WaitForExit(seconds * 1000) ? _process.ExitCode : (int?)null;

        /// <summary>
        /// Запрос сервера на получение команд: GET /pull_commands на веб-сервере программы
        /// (веб-сервер начинает слушать в своём потоке, поэтому первый запрос может его опередить)
        /// </summary>
        public void Pull()
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    using (var client = new WebClient())
                        client.DownloadString($"http://localhost:{ApiPort + 1}/pull_commands");
                    return;
                }
                catch (WebException ex) when (ex.Status == WebExceptionStatus.ConnectFailure && attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Поставить команды в очередь облачного API и получить их результаты (null - результата нет)
        /// </summary>
        public JObject[] Run(params object[] commands)
        {
            var ids = commands.Select(c =>
            {
                var command = JObject.FromObject(c);
                command["id"] = command["id"] ?? Guid.NewGuid();
                Api.QueueCommand(command.ToString());
                return (Guid)command["id"];
            }).ToList();
            if (Settings.UseWebServer)
                Pull();
            return ids.Select(id => Api.WaitForResult(id, TimeSpan.FromSeconds(30))).ToArray();
        }

        public JObject Result(object command) => Run(command).Single();

        public void Dispose()
        {
            if (_process != null)
            {
                try
                {
                    _process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // программа уже завершилась
                }
                if (!_process.WaitForExit(15000))
                    _process.Kill();
                _process.Dispose();
            }
            Api.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
