/*
 * Numeric command codes. The members after Annulation add alternate names for existing values
 * rather than new codes.
 */
namespace Melmebex.BankProcessing.Sberbank.External
{
    internal enum eCommandType
    {
        Sale = 1,
        Return = 3,
        Cancel = 6,
        Break = 4,
        /// <summary>
        /// Сверка итогов
        /// </summary>
        Reconciliation = 5,
        Ping = 8,
        Report = 9,
        Annulation = 2,

        // Написания клиента терминала и драйвера
        Payment = Sale,
        Refund = Return,
        DayEnd = Reconciliation,
        Init = Ping,
        Cancellation = Annulation,
        /// <summary>
        /// PaymentResult chains through DayEnd to Reconciliation, so it equals 5.
        /// </summary>
        PaymentResult = DayEnd,
    }
}
