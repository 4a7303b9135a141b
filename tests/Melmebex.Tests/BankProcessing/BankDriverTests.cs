using System;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.BankProcessing;
using Xunit;

namespace Melmebex.Tests.BankProcessing
{
    /// <summary>
    /// Драйвер банковского терминала так, как его ведёт бизнес-логика: Init(true, json настроек), затем вызов IBankProcessing;
    /// результат каждой команды - одно событие с её идентификатором. Стенды терминалов отклоняют оплату сверх средств на карте
    /// и отмену или возврат, не называющие оплату смены
    /// </summary>
    public abstract class BankDriverTests : BankProcessingDriverTests
    {
        /// <summary>События драйвера: одобренная оплата, выполненная операция, ошибка</summary>
        protected abstract eBankProcessingOperationEvents Approved { get; }
        protected abstract eBankProcessingOperationEvents Done { get; }
        protected abstract eBankProcessingOperationEvents Failed { get; }

        /// <summary>Единственное событие команды: после него драйвер не шлёт ничего</summary>
        protected BankProcessingEventArgs Result(Guid commandId, string eventName, eBankProcessingOperationEvents operationEvent, int timeoutMs = 30000)
        {
            var e = Take(eventName, commandId, timeoutMs);
            Assert.Equal(operationEvent, e.Args.OperationEvent);
            Assert.False(_events.TryTake(out var extra, 300), $"лишнее событие {extra.Args?.OperationEvent}: {extra.Args?.TransactionInfo?.Error}");
            return e.Args;
        }

        protected BankProcessingEventArgs Sale(int amount, eBankProcessingOperationEvents operationEvent)
        {
            var commandId = Guid.NewGuid();
            Device.Sale(new CardPayInfo(commandId, amount, ePosPayType.Sale));
            return Result(commandId, nameof(Device.OperationChanged), operationEvent);
        }

        /// <summary>Отмена (по RRN и коду авторизации) или возврат (по RRN) 20,00 руб. из оплаты 50,00 руб.</summary>
        protected BankProcessingEventArgs CancelOrRefund(bool refund, string rrn, string authorizationCode, eBankProcessingOperationEvents operationEvent)
        {
            var commandId = Guid.NewGuid();
            var info = new CancelCardPayInfo { Amount = 2000, InitialAmount = 5000, RRN = rrn, AuthorizationCode = refund ? "" : authorizationCode, Type = ePosPayType.Refund, CommandId = commandId };
            if (refund) Device.Refund(info);
            else Device.Cancel(info);
            return Result(commandId, nameof(Device.OperationChanged), operationEvent);
        }

        protected string Report(eAcquiringReportType type, eBankProcessingOperationEvents operationEvent)
        {
            var commandId = Guid.NewGuid();
            Device.AcquiringReport(type, commandId);
            return Result(commandId, nameof(Device.ReconciliationFinish), operationEvent).TransactionInfo.Slip;
        }

        [Fact]
        public void SaleAboveTheFundsOnTheCardIsDeclined()
        {
            var e = Sale(1000000000, Failed);

            Assert.Equal(("НЕДОСТАТОЧНО СРЕДСТВ", "51"), (e.TransactionInfo.Error, e.TransactionInfo.ResponseCode));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(false, false)]
        [InlineData(true, true)]
        [InlineData(true, false)]
        public void CancelAndRefundNeedASaleOfTheShift(bool refund, bool ofThisSale)
        {
            var sale = Sale(5000, Approved).TransactionInfo;

            var e = ofThisSale ? CancelOrRefund(refund, sale.RRN, sale.AuthCode, Done) : CancelOrRefund(refund, "000000000000", "000000", Failed);

            if (ofThisSale)
            {
                Assert.Equal(20m, e.TransactionInfo.Amount);
                Assert.Matches((refund ? "ВОЗВРАТ" : "ОТМЕНА") + @"\r?\nСУММА:? 20\.00 РУБ", e.TransactionInfo.Slip);
            }
            else Assert.Equal("ОПЕРАЦИЯ НЕ НАЙДЕНА", e.TransactionInfo.Error);
        }
    }
}
