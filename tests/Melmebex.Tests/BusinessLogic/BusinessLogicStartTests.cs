using System;
using System.IO;
using System.Threading;
using Melmebex.Core.Enums.Devices.Emulator;
using Melmebex.Core.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmebex.Tests.BusinessLogic
{
    /// <summary>
    /// Бизнес-логика при разных сохранённых настройках: опрос или веб-сервер, недоступный сервер,
    /// чужой токен, отсутствие ФР, сбой банка, обновление
    /// </summary>
    public class BusinessLogicStartTests
    {
        private static bool WaitUntil(Func<bool> condition, int seconds = 15)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(50))
            {
                if (condition())
                    return true;
            }
            return false;
        }

        [Fact]
        public void PollingMode_GetsCommandsWithoutServerRequest()
        {
            using (var run = new CashboxRun(useWebServer: false))
            {
                run.Start();

                var result = run.Result(new { command = "KKMPoll" });

                Assert.Equal("Success", (string)result["status"]);
                Assert.Equal(CashboxRun.SerialNumber, (string)result["serialNumber"]);
            }
        }

        [Fact]
        public void ResultsKeptWhileServerIsDown_AreSentWhenItIsBack()
        {
            using (var run = new CashboxRun())
            {
                run.Start();
                var id = Guid.NewGuid();
                var requestsFile = Path.Combine(run.Folder, ProjectFileNames.RequestsFile);

                // Результат оплаты отправляется через секунду после операции: сервер к этому времени недоступен
                run.Api.QueueCommand(JObject.FromObject(new { id, command = "CardPay", amount = 10m, type = "Sale", printSlip = 0 }).ToString());
                run.Pull();
                Assert.True(WaitUntil(() => run.Api.ServedCommands == 1));
                run.StopApi();
                Assert.True(WaitUntil(() => File.Exists(requestsFile) && File.ReadAllText(requestsFile).Contains(id.ToString())));

                run.StartApi();
                run.Pull();

                var result = run.Api.WaitForResult(id, TimeSpan.FromSeconds(15));
                Assert.Equal("Success", (string)result["status"]);
                // файл переписывается после ответа сервера
                Assert.True(WaitUntil(() => !File.ReadAllText(requestsFile).Contains(id.ToString())));
            }
        }

        [Fact]
        public void WrongToken_IsRefusedAndCommandsStayQueued()
        {
            using (var run = new CashboxRun())
            {
                run.Settings.Token = "stolen-token";
                run.Start();
                var refused = run.Api.RefusedRequests;

                run.Api.QueueCommand("{\"id\": \"" + Guid.NewGuid() + "\", \"command\": \"KKMPoll\"}");
                run.Pull();

                Assert.True(WaitUntil(() => run.Api.RefusedRequests > refused));
                Assert.Equal(1, run.Api.QueuedCommands);
                Assert.Empty(run.Api.Results);
            }
        }

        [Fact]
        public void NoRegisterSelected_CommandsPostedAsErrors()
        {
            using (var run = new CashboxRun())
            {
                run.Settings.SelectedFiscalRegister = null;
                run.Start();

                var results = run.Run(new { command = "KKMPoll" }, new { command = "CardPay", amount = 10m, type = "Sale" });

                foreach (var result in results)
                {
                    Assert.Equal("Error", (string)result["status"]);
                    Assert.Contains("Не инициализирован ФР", (string)result["errorMessage"]);
                }
            }
        }

        [Fact]
        public void BankFailure_PostedAsError()
        {
            using (var run = new CashboxRun())
            {
                run.Settings.BankProcessingSettings.EmulatorSettings.TransactionAction = eBankProcessingEmulatorAction.ConnectionError;
                run.Start();

                var result = run.Result(new { command = "CardPay", amount = 10m, type = "Sale" });

                Assert.Equal("Error", (string)result["status"]);
                Assert.False(string.IsNullOrEmpty((string)result["errorMessage"]));
                Assert.Null(result["serialNumber"]);
            }
        }

        [Fact]
        public void Update_DownloadedAtStartAndInstalledByUpdater()
        {
            using (var run = new CashboxRun())
            {
                var release = Directory.CreateDirectory(Path.Combine(run.Root, "release")).FullName;
                Updater.UpdaterTests.WriteProgram(Path.Combine(release, Consts.APP_EXE_NAME), "started.txt", "99.1", 0);
                File.WriteAllText(Path.Combine(release, "release.txt"), "99.1");
                var zip = Path.Combine(run.Root, "melmebex-99.1.zip");
                using (var archive = new Ionic.Zip.ZipFile())
                {
                    archive.AddDirectory(release);
                    archive.Save(zip);
                }
                run.Api.SetUpdate("99.1.0.0", zip);

                // Загрузка ждёт, пока программа подпишется на событие обновления
                run.Api.DownloadGate.Reset();
                run.Start();
                run.Api.DownloadGate.Set();

                Assert.Equal("99.1.0.0 True", run.WaitFor("update"));
                Assert.True(File.Exists(Path.Combine(run.TempFolder, AppInfo.TempFolderName, "melmebex-99.1.zip")));

                run.Send("update");

                Assert.Equal(0, run.ExitCode(15));
                Assert.True(WaitUntil(() => File.Exists(Path.Combine(run.Folder, "started.txt")), 30));
                Assert.Equal("99.1", File.ReadAllText(Path.Combine(run.Folder, "release.txt")));
            }
        }

        [Fact]
        public void OldUpdateFiles_DeletedAtStartButTheLatest()
        {
            using (var run = new CashboxRun())
            {
                var updates = Directory.CreateDirectory(Path.Combine(run.TempFolder, AppInfo.TempFolderName)).FullName;
                File.WriteAllText(Path.Combine(updates, "melmebex-1.0.zip"), "1.0");
                File.SetLastWriteTime(Path.Combine(updates, "melmebex-1.0.zip"), DateTime.Now.AddDays(-2));
                File.WriteAllText(Path.Combine(updates, "melmebex-1.1.zip"), "1.1");

                run.Start();

                Assert.True(WaitUntil(() => !File.Exists(Path.Combine(updates, "melmebex-1.0.zip"))));
                Assert.True(File.Exists(Path.Combine(updates, "melmebex-1.1.zip")));
            }
        }

        [Fact]
        public void ForcedUpdateWithoutUpdater_ReportsFailureAndKeepsRunning()
        {
            using (var run = new CashboxRun())
            {
                Directory.Delete(Path.Combine(run.Folder, Consts.UPDATER_FOLDER_NAME), true);
                run.Start();

                run.Send("update");

                Assert.Equal("False", run.WaitFor("updating"));
                Assert.Null(run.ExitCode(1));
            }
        }
    }
}
