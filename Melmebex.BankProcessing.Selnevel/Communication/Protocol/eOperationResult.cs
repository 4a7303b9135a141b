/*
 * Lists the result codes of a terminal operation as one integer enum: zero means success and every
 * failure is negative. Each failure member carries a Russian message in a Description attribute
 * that reflection can read. Codes -1 to -50 describe conditions on the terminal or in processing,
 * and codes -1000 to -1003 describe failures of the link to the POS terminal itself.
 */
namespace Melmebex.BankProcessing.Selnevel.Communication.Protocol
{
    using System.ComponentModel;


    /// <summary>
    /// Every number is set explicitly, so an int cast to this type maps by value. The values -14
    /// and -15 have no member; such a value still casts without error, but Enum.IsDefined reports
    /// it as undefined.
    /// </summary>
    internal enum eOperationResult
    {
        [Description("Системная ошибка")]
        FailedOrUnknownCommand = -1,

        /// <summary>
        /// Cancel1 and Cancel2 share one message text, so a caller that shows only the description
        /// cannot tell -2 from -3, though the numeric value can.
        /// </summary>
        [Description("Операция прервана")]
        Cancel1 = -2,

        [Description("Операция прервана")]
        Cancel2 = -3,

        [Description("Ошибка записи операции в журнал")]
        OperationJournalWriteFailed = -4,

        [Description("Журнал операций заполнен – необходимо выполнить сверку итогов")]
        OperationJournalIsFullReconciliationRequired = -5,

        [Description("Невозможно выполнить операцию")]
        UnableToPerformOperation = -6,

        [Description("Необходимо выполнить сверку итогов")]
        ReconciliationRequired = -7,

        /// <summary>
        /// Carries the same message as OperationAlreadyCancelled2 (-34), so both codes render
        /// identically by description.
        /// </summary>
        [Description("Операция уже отменена")]
        OperationAlreadyCancelled = -8,

        [Description("Операция не может быть отменена")]
        OperationCantBeCancelled = -9,

        [Description("Таймаут ожидания карты")]
        CardWaitingTimeout = -10,

        [Description("Операция не поддерживается")]
        NotSupported = -11,

        [Description("Ошибка авторизации")]
        AuthFailed = -12,

        [Description("Операция была аннулирована")]
        OperationHasBeenAnnul = -13,

        [Description("Карта не поддерживается")]
        CardNotSupported = -16,

        [Description("Операция не может быть откорректирована")]
        OperationCannotBeCorrected = -17,

        [Description("Ошибка конфигурации терминала")]
        TerminalConfigurationError = -18,

        [Description("Некорректный формат данных карты")]
        IncorrectCardDataFormat = -19,

        [Description("Ошибка верификации держателя карты")]
        VerificationError = -20,

        [Description("Ошибка открытия периода (смены)")]
        ShiftOpenError = -21,

        [Description("Слишком большая сумма")]
        TooMuchAmount = -22,

        [Description("Ошибка ввода ПИН")]
        IncorrectPIN = -23,

        [Description("Необходима загрузка ключей")]
        KeyDownloadRequired = -24,

        [Description("Карта просрочена")]
        CardExpired = -25,

        [Description("Некорректный номер карты")]
        IncorrectCardNumber = -26,

        [Description("Есть незавершенная операция")]
        HasUncompletedOperation = -27,

        [Description("Отклонено процессинговым центром")]
        RejectedByProcessingCenter = -28,

        /// <summary>
        /// Has the same message text as NotSupported (-11) under a different code.
        /// </summary>
        [Description("Операция не поддерживается")]
        OperationNotSupported = -29,

        [Description("Валюта не поддерживается")]
        CurrencyNotSupported = -30,

        [Description("На терминал не загружена конфигурация")]
        ConfigurationNotLoaded = -31,

        [Description("Операция не найдена")]
        OperationNotFound = -32,

        [Description("Невозможно выполнить возврат")]
        UnableToReturn = -33,

        [Description("Операция уже отменена")]
        OperationAlreadyCancelled2 = -34,

        [Description("Нет обновлений")]
        NoUpdates = -35,

        [Description("Не забрали карту")]
        CardNotTaken = -36,

        [Description("Ошибка печати")]
        PrintError = -37,

        [Description("Неверная подпись")]
        IncorrectSign = -38,

        [Description("Операция запрещена")]
        OperationProhibited = -39,

        [Description("Хост недоступен")]
        HostNotAvailable = -40,

        [Description("Недостаточно flash-памяти для получения обновления")]
        NoMemoryToReceiveUpdate = -41,

        [Description("Не указан TID для данной операции")]
        NoTIDSpecifiedForOperation = -42,

        /// <summary>
        /// Per its message, this code means the terminal expected encrypted data from the cash
        /// register, but the register began the exchange without encryption.
        /// </summary>
        [Description("Терминал ожидает шифрованные данные от кассы, касса начала обмен без шифрования.")]
        EncryptedDataRequired = -43,

        [Description("В команде от кассы терминалу отсутствует код запрашиваемой операции")]
        RequestedOperationCodeNotSpecified = -44,

        [Description("Команда от кассы содержит неизвестный терминалу код операции")]
        UnknownOperationCode = -45,

        [Description("Отсутствует лицензия")]
        NoLicense = -46,

        [Description("Недостаточно флэш памяти")]
        NotEnoughFlashMemory = -47,

        [Description("Отсутствует мастер ключ")]
        MissingMasterKey = -48,

        [Description("Операция в обработке")]
        OperationInProgress = -49,

        [Description("Выполняется опрос статуса СБП")]
        PollingSBPStatusInProgress = -50,

        /// <summary>
        /// The codes jump here to -1000, which keeps failures of the session with the POS terminal
        /// apart from results in the -1 to -50 range.
        /// </summary>
        [Description("Нет связи с POS")]
        NoConnection = -1000,

        [Description("Ошибка сеанса связи с POS")]
        CommunicationError = -1001,

        [Description("Нет ответа от POS терминала")]
        NoAnswer = -1002,

        [Description("Нештатный ответ от POS")]
        AbnormalResponse = -1003,

        /// <summary>
        /// Success is the only zero value and the only member without a Description, so looking up
        /// its text through the attribute finds nothing.
        /// </summary>
        Success = 0
    }
}
