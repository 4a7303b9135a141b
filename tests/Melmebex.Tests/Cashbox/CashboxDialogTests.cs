using System;
using System.IO;
using System.Linq;
using CloudApi;
using Melmebex.BusinessLogic.BusinessLogic;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices.Emulator;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.WebHelpers;
using Melmebex.Tests.Atol;
using NLog;
using NLog.Time;
using Xunit;

namespace Melmebex.Tests.Cashbox
{
    /// <summary>
    /// Диалоги Cashbox без WPF: их модели представлений с бизнес-логикой этого процесса, как их открывает MainVM
    /// </summary>
    public class CashboxDialogTests
    {
        [Fact]
        public void QueryRegister_PassesOnlyWithTheShiftStateTheFormAsksFor()
        {
            var register = new Melmebex.FiscalRegister.Emulator.FiscalRegisterEmulator();
            var logic = Singleton<MelmebexBusinessLogic>.Instance;
            // клиент облачного API, который бизнес-логика создаёт в Init()
            var apiClient = typeof(MelmebexBusinessLogic).GetProperty(nameof(MelmebexBusinessLogic.ApiClient));
            using (var api = new CloudApiServer(22380, "query-token", Path.Combine(Path.GetTempPath(), "melmebex-query-" + Guid.NewGuid().ToString("N"))))
            {
                apiClient.SetValue(logic, new WebApiClient(api.Url, "query-token"));
                api.SetForm("form-1", "{\"success\": true, \"formId\": \"form-1\", \"status\": \"Executed\", \"type\": \"Registration\"}");
                Assert.True(register.Init(false, new FiscalRegisterSettings
                {
                    EmulatorSettings = new FiscalRegisterEmulatorSettings { SerialNumber = "0499000000012345", RegNumber = "0000000001012345", FnNumber = "9960440300123456" }
                }.ToJson(false, false, false, true)).Result);
                try
                {
                    // регистрация (открытие смены) - при закрытой смене
                    var passed = new QueryRegisterDialogViewModel(register, "form-1");
                    Assert.True(LibraryHandlerTestBase.Wait(() => passed.DialogResult == true || passed.HasError), passed.Error);
                    Assert.True(passed.DialogResult);

                    Assert.True(register.OpenShift("Иванов", null, false, null).Success);
                    var refused = new QueryRegisterDialogViewModel(register, "form-1");
                    Assert.True(LibraryHandlerTestBase.Wait(() => refused.HasError));
                    Assert.StartsWith("Попытка выполнить операцию \"открытие смены\"", refused.Error);
                }
                finally
                {
                    register.Dispose();
                    apiClient.SetValue(logic, null);
                }
            }
        }

        [Fact]
        public void BankDialog_SavesTheChosenFileOfALibraryTerminalThatTheLogicThenUses()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComSettings.ini");
            using (var dialog = new BankProcessingViewModel { BankProcessing = MagicConstants.Sberbank, DeviceSettingsPath = file })
            {
                dialog.PingCommand.Execute(null);
                Assert.True(LibraryHandlerTestBase.Wait(() => dialog.ConnectionResult != null));
                Assert.Equal("Всё ОК", dialog.ConnectionResult);
                dialog.ConnectCommand.Execute(null);
            }

            var saved = SettingsDataManager.Settings;
            Assert.Equal((MagicConstants.Sberbank, file), (saved.SelectedBankProcessing, saved.BankProcessingSettings.ConnectionFilePath));
            var terminal = Singleton<MelmebexBusinessLogic>.Instance.GetNewBankProcessingInstance(saved.SelectedBankProcessing);
            try
            {
                Assert.True(terminal.Init(false, saved.BankProcessingSettings.ToJson(false, false, false, true)).Result);
            }
            finally
            {
                terminal.Dispose();
            }
        }

        [Fact]
        public void LogOfThePreviousDay_IsRolledOverAndZippedByLogArchiver()
        {
            var logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Consts.LOGS_FOLDER_NAME);
            File.Delete(Path.Combine(logs, "Updater.log"));
            var factory = new LogFactory().Setup().LoadConfigurationFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Consts.UPDATER_FOLDER_NAME, "NLog.config")).LogFactory;
            var time = TimeSource.Current;
            try
            {
                factory.GetLogger("Updater").Info("вчера");
                TimeSource.Current = new ShiftedTime(TimeSpan.FromDays(1));
                factory.GetLogger("Updater").Info("сегодня");
                factory.Shutdown();
            }
            finally
            {
                TimeSource.Current = time;
            }

            var archive = Assert.Single(Directory.GetFiles(logs, "Updater.log_*.archive"));
            new LogArchiver().Dispose();

            Assert.False(File.Exists(archive));
            using (var zip = Ionic.Zip.ZipFile.Read(Path.ChangeExtension(archive, ".zip")))
            using (var reader = new StreamReader(zip.Single().OpenReader()))
                Assert.Contains("вчера", reader.ReadToEnd());
            File.Delete(Path.ChangeExtension(archive, ".zip"));
        }

        /// <summary>Часы NLog, переведённые вперёд</summary>
        private class ShiftedTime : TimeSource
        {
            private readonly TimeSpan _shift;

            public ShiftedTime(TimeSpan shift) => _shift = shift;

            public override DateTime Time => DateTime.Now + _shift;

            public override DateTime FromSystemTime(DateTime systemTime) => systemTime + _shift;
        }
    }

    /// <summary>
    /// Настройки ФР, открытые при работающем ФР бизнес-логики (АТОЛ через службу LibraryHandler)
    /// </summary>
    public class FiscalRegisterDialogTests : LibraryHandlerTestBase
    {
        [Fact]
        public void Ping_OfTheRunningRegister_LeavesItItsService()
        {
            var logic = Singleton<MelmebexBusinessLogic>.Instance;
            SettingsDataManager.Settings.SelectedFiscalRegister = MagicConstants.AtolViaService;
            SettingsDataManager.Settings.FiscalRegisterSettings = RegisterSettings;
            logic.UpdateFiscalRegister(true);
            try
            {
                var dialog = new FiscalRegisterSettingsViewModel();
                dialog.PingCommand.Execute(null);
                Assert.True(Wait(() => dialog.ConnectionResult != null));
                Assert.StartsWith("Всё ОК", dialog.ConnectionResult);

                // диалог закрыт "Отменой": работающий ФР по-прежнему ведёт свою службу
                Assert.True(logic.FiscalRegister.GetFullInformation().Success);
            }
            finally
            {
                SettingsDataManager.Settings.SelectedFiscalRegister = null;
                logic.UpdateFiscalRegister(true);
            }
        }
    }
}
