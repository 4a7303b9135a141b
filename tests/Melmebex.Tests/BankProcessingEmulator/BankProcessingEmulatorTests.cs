using System;
using System.Collections.Generic;
using Melmebex.BankProcessing.Emulator;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Enums.Devices.Emulator;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.Emulator;
using Xunit;

namespace Melmebex.Tests.BankProcessingEmulator
{
    /// <summary>
    /// Эмулятор банковского терминала так, как его ведёт бизнес-логика: Init(true, json настроек), затем вызов IBankProcessing
    /// </summary>
    public class BankProcessingEmulatorTests
    {
        private readonly List<(string Event, BankProcessingEventArgs Args)> _events = new List<(string, BankProcessingEventArgs)>();
        private readonly Guid _commandId = Guid.NewGuid();

        private IBankProcessing Create(eBankProcessingEmulatorAction action) =>
            Create(new BankProcessingSettings
            {
                EmulatorSettings = new BankProcessingEmulatorSettings
                {
                    Organization = "ООО Ромашка", INN = "7701234567", Terminal = "T0000001", Merchant = "M001", LineLength = 40,
                    TransactionAction = action
                }
            }.ToJson(false, false, false, true));

        private IBankProcessing Create(string settingsJson)
        {
            IBankProcessing device = new Melmebex.BankProcessing.Emulator.BankProcessingEmulator();
            Assert.True(device.Init(true, settingsJson).Result);
            device.OperationChanged += (s, e) => _events.Add((nameof(device.OperationChanged), e));
            device.ReconciliationFinish += (s, e) => _events.Add((nameof(device.ReconciliationFinish), e));
            return device;
        }

        private BankProcessingEventArgs Single(string eventName)
        {
            var (name, args) = Assert.Single(_events);
            Assert.Equal(eventName, name);
            Assert.Equal(_commandId, args.CommandId);
            Assert.False(string.IsNullOrEmpty(args.TransactionInfo.Slip));
            return args;
        }

        private static void AssertResult(eBankProcessingEmulatorAction action, BankProcessingEventArgs e, eBankProcessingOperationEvents successEvent)
        {
            if (action == eBankProcessingEmulatorAction.Success)
            {
                Assert.Equal(successEvent, e.OperationEvent);
                Assert.NotEqual(default(eBankProcessingOperationEvents), e.OperationEvent);
                Assert.True(string.IsNullOrEmpty(e.TransactionInfo.Error));
                Assert.Equal("00", e.TransactionInfo.ResponseCode);
            }
            else
            {
                // воркер 008 считает ошибкой только default(eBankProcessingOperationEvents), а текст берёт из Error
                Assert.Equal(default(eBankProcessingOperationEvents), e.OperationEvent);
                Assert.Equal(action == eBankProcessingEmulatorAction.NoAnswer ? "Терминал не отвечает" : "Ошибка связи с терминалом", e.TransactionInfo.Error);
            }
        }

        [Theory]
        [InlineData(eBankProcessingEmulatorAction.Success, true, eDeviceStatus.Ok)]
        [InlineData(eBankProcessingEmulatorAction.NoAnswer, false, eDeviceStatus.Connection)]
        [InlineData(eBankProcessingEmulatorAction.ConnectionError, false, eDeviceStatus.Connection)]
        public void Ping(eBankProcessingEmulatorAction action, bool result, eDeviceStatus state)
        {
            using (var device = Create(action))
            {
                Assert.Equal(result, device.Ping(true).Result);
                Assert.Equal(state, device.State);
            }
        }

        [Theory]
        [InlineData(eBankProcessingEmulatorAction.Success)]
        [InlineData(eBankProcessingEmulatorAction.NoAnswer)]
        [InlineData(eBankProcessingEmulatorAction.ConnectionError)]
        public void Sale(eBankProcessingEmulatorAction action)
        {
            using (var device = Create(action))
            {
                device.Sale(new CardPayInfo(_commandId, 12345, ePosPayType.Sale));

                var e = Single(nameof(device.OperationChanged));
                AssertResult(action, e, eBankProcessingOperationEvents.SaleOK);
                Assert.Equal(123.45m, e.TransactionInfo.Amount);
                Assert.Equal(1, e.TransactionInfo.ReceiptNumber);
                Assert.Equal("T0000001", e.TransactionInfo.TerminalNo);
                Assert.Matches(@"^\d{4} \*{4} \*{4} \d{4}$", e.TransactionInfo.CardNo);
                Assert.Contains("Транзакция одобрена", e.TransactionInfo.Slip);
                Assert.Contains("ООО Ромашка", e.TransactionInfo.Slip);
            }
        }

        [Theory]
        [InlineData(false, ePosPayType.Sale, eBankProcessingEmulatorAction.Success, "Отмена операции")]
        [InlineData(false, ePosPayType.Sale, eBankProcessingEmulatorAction.NoAnswer, "Отмена операции")]
        [InlineData(false, ePosPayType.Sale, eBankProcessingEmulatorAction.ConnectionError, "Отмена операции")]
        [InlineData(true, ePosPayType.Sale, eBankProcessingEmulatorAction.Success, "Возврат")]
        [InlineData(true, ePosPayType.Sale, eBankProcessingEmulatorAction.NoAnswer, "Возврат")]
        [InlineData(true, ePosPayType.Sale, eBankProcessingEmulatorAction.ConnectionError, "Возврат")]
        [InlineData(true, ePosPayType.Refund, eBankProcessingEmulatorAction.Success, "Служебный возврат")]
        public void CancelAndRefund_carry_the_original_RRN_and_auth_code(bool refund, ePosPayType type, eBankProcessingEmulatorAction action, string header)
        {
            using (var device = Create(action))
            {
                var info = new CancelCardPayInfo { Amount = 5000, RRN = "12345678901234", AuthorizationCode = "A1B2C3", ReceiptNumber = 7, InitialAmount = 10000, Type = type, CommandId = _commandId };
                if (refund)
                    device.Refund(info);
                else
                    device.Cancel(info);

                var e = Single(nameof(device.OperationChanged));
                AssertResult(action, e, eBankProcessingOperationEvents.SaleOK);
                Assert.Equal(50m, e.TransactionInfo.Amount);
                Assert.Equal("12345678901234", e.TransactionInfo.RRN);
                Assert.Equal("A1B2C3", e.TransactionInfo.AuthCode);
                Assert.Contains(header, e.TransactionInfo.Slip.Split('\n')[6]);
                Assert.Contains("12345678901234", e.TransactionInfo.Slip);
            }
        }

        [Theory]
        [InlineData(eAcquiringReportType.Short, eBankProcessingEmulatorAction.Success, "Скользящий отчет")]
        [InlineData(eAcquiringReportType.Short, eBankProcessingEmulatorAction.NoAnswer, "Скользящий отчет")]
        [InlineData(eAcquiringReportType.Short, eBankProcessingEmulatorAction.ConnectionError, "Скользящий отчет")]
        [InlineData(eAcquiringReportType.Detail, eBankProcessingEmulatorAction.Success, "детально")]
        [InlineData(eAcquiringReportType.Detail, eBankProcessingEmulatorAction.NoAnswer, "детально")]
        [InlineData(eAcquiringReportType.Detail, eBankProcessingEmulatorAction.ConnectionError, "детально")]
        [InlineData(eAcquiringReportType.Full, eBankProcessingEmulatorAction.Success, "Суточный отчет")]
        [InlineData(eAcquiringReportType.Full, eBankProcessingEmulatorAction.NoAnswer, "Суточный отчет")]
        [InlineData(eAcquiringReportType.Full, eBankProcessingEmulatorAction.ConnectionError, "Суточный отчет")]
        public void AcquiringReport(eAcquiringReportType type, eBankProcessingEmulatorAction action, string header)
        {
            using (var device = Create(action))
            {
                device.AcquiringReport(type, _commandId);

                var e = Single(nameof(device.ReconciliationFinish));
                AssertResult(action, e, eBankProcessingOperationEvents.ReconciliationOK);
                Assert.Contains(header, e.TransactionInfo.Slip);
                Assert.Null(e.TransactionInfo.CardNo);
                Assert.Null(e.TransactionInfo.RRN);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void Operation_with_amount_not_above_zero_fails_with_error(int operation)
        {
            using (var device = Create(eBankProcessingEmulatorAction.Success))
            {
                var info = new CancelCardPayInfo { Amount = 0, RRN = "1", AuthorizationCode = "1", CommandId = _commandId };
                if (operation == 0) device.Sale(info);
                if (operation == 1) device.Cancel(info);
                if (operation == 2) device.Refund(info);

                var (name, e) = Assert.Single(_events);
                Assert.Equal(_commandId, e.CommandId);
                Assert.Equal(default(eBankProcessingOperationEvents), e.OperationEvent);
                Assert.StartsWith("Неверная сумма", e.TransactionInfo.Error);
            }
        }

        [Theory]
        [InlineData("{}")]
        [InlineData("{ not json")]
        public void Settings_without_emulator_settings_give_a_failed_result(string settingsJson)
        {
            using (var device = Create(settingsJson))
            {
                Assert.False(device.Ping(false).Result);
                device.Sale(new CardPayInfo(_commandId, 100, ePosPayType.Sale));

                var e = Single(nameof(device.OperationChanged));
                Assert.Equal(default(eBankProcessingOperationEvents), e.OperationEvent);
                Assert.Equal("Действие эмулятора не задано", e.TransactionInfo.Error);
            }
        }
    }
}
