using System;
using System.Collections.Concurrent;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.BankProcessing;
using Xunit;

namespace Melmebex.Tests
{
    /// <summary>
    /// Драйвер банковского терминала под тестом, как его ведёт бизнес-логика: Init(true, json настроек), затем вызовы
    /// IBankProcessing; события операций приходят из потока драйвера и проверяются по порядку
    /// </summary>
    public abstract class BankProcessingDriverTests : IDisposable
    {
        protected readonly BlockingCollection<(string Event, BankProcessingEventArgs Args, bool InProgress)> _events = new BlockingCollection<(string, BankProcessingEventArgs, bool)>();
        protected readonly Guid _commandId = Guid.NewGuid();
        protected IBankProcessing Device;

        protected IBankProcessing Create(IBankProcessing device, BankProcessingSettings settings, bool initialised = true)
        {
            Device = device;
            device.OperationChanged += (s, e) => _events.Add((nameof(device.OperationChanged), e, device.InProgress));
            device.ReconciliationFinish += (s, e) => _events.Add((nameof(device.ReconciliationFinish), e, device.InProgress));
            Assert.Equal(initialised, device.Init(true, settings.ToJson(false, false, false, true)).Result);
            return device;
        }

        /// <summary>
        /// Следующее событие: его имя и команда
        /// </summary>
        protected (string Event, BankProcessingEventArgs Args, bool InProgress) Take(string eventName, Guid? commandId, int timeoutMs = 15000)
        {
            Assert.True(_events.TryTake(out var item, timeoutMs), "терминал не ответил");
            Assert.Equal(eventName, item.Event);
            Assert.Equal(commandId, item.Args.CommandId);
            return item;
        }

        /// <summary>
        /// Следующее событие: его имя, команда, успех (событие не default и нет текста ошибки)
        /// </summary>
        protected BankTransactionInfo Next(string eventName, bool success, Guid? commandId = null)
        {
            var item = Take(eventName, commandId ?? _commandId);
            Assert.Equal(success, item.Args.OperationEvent != default(eBankProcessingOperationEvents));
            Assert.Equal(success, string.IsNullOrEmpty(item.Args.TransactionInfo.Error));
            Check(item);
            return item.Args.TransactionInfo;
        }

        /// <summary>
        /// Проверки события, общие для всех операций терминала
        /// </summary>
        protected virtual void Check((string Event, BankProcessingEventArgs Args, bool InProgress) item)
        {
        }

        protected BankTransactionInfo Pay(int amount, bool approved = true, Guid? commandId = null)
        {
            commandId = commandId ?? Guid.NewGuid();
            Device.Sale(new CardPayInfo(commandId.Value, amount, ePosPayType.Sale));
            return Next(nameof(Device.OperationChanged), approved, commandId);
        }

        public virtual void Dispose() => Device?.Dispose();
    }
}
