using System;
using Melmebex.Core.Enums.Devices.BankProcessing;
using Melmebex.Core.Models.Devices.BankProcessing;

namespace Melmebex.Core.Devices.Interfaces
{
    /// <summary>
    /// Банковский терминал
    /// </summary>
    public interface IBankProcessing : IDevice
    {
        /// <summary>
        /// Настройки терминала
        /// </summary>
        BankProcessingSettings Settings { get; }

        /// <summary>
        /// Выполняется операция
        /// </summary>
        bool InProgress { get; }

        /// <summary>
        /// Результат операции оплаты, отмены, возврата (и промежуточные события)
        /// </summary>
        event EventHandler<BankProcessingEventArgs> OperationChanged;

        /// <summary>
        /// Результат отчёта эквайринга (сверки итогов)
        /// </summary>
        event EventHandler<BankProcessingEventArgs> ReconciliationFinish;

        /// <summary>
        /// Оплата картой
        /// </summary>
        void Sale(CardPayInfo cardPayInfo);

        /// <summary>
        /// Отмена оплаты картой
        /// </summary>
        void Cancel(CancelCardPayInfo cancelCardPayInfo);

        /// <summary>
        /// Возврат оплаты картой
        /// </summary>
        void Refund(CancelCardPayInfo refundCardPayInfo);

        /// <summary>
        /// Отчёт эквайринга
        /// </summary>
        /// <param name="type">Тип отчёта</param>
        /// <param name="commandId">Идентификатор удалённой команды</param>
        void AcquiringReport(eAcquiringReportType type = eAcquiringReportType.Short, Guid? commandId = null);
    }
}
