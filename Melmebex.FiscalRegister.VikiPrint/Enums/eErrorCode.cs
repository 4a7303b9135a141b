/*
 * Numbered result codes, each with a Russian text in a Description attribute that can be read
 * through reflection. The codes from -1 to -6 sit below the zero success value, so they never
 * collide with the positive codes from 0x01 to 0x7E. The alias names at the end reuse existing
 * values rather than adding new ones. Because the enum is internal, only this assembly can name
 * it.
 */
using System.ComponentModel;

namespace Melmebex.FiscalRegister.VikiPrint.Enums
{
    /// <summary>
    /// The underlying type is int, so any int can be cast to this enum. A number with no member,
    /// such as 0x0D, still casts, but its ToString is the bare number rather than a name.
    /// </summary>
    internal enum eErrorCode
    {
        [Description("")]
        NoError = 0x00,
        /// <summary>
        /// Because this group lies below NoError, one int result can carry either one of these
        /// codes or a positive one, and a test of result &lt; 0 tells the two groups apart.
        /// </summary>
        [Description("Нет ответа от ККТ")]
        NoAnswer = -1,
        [Description("Неверный формат команды")]
        FormatError = -2,
        [Description("Ошибка длины команды")]
        LengthError = -3,
        [Description("Ошибка контрольной суммы в команде")]
        CRCError = -4,
        [Description("Полученны некорректные данные")]
        DataError = -5,
        [Description("Некорректный тип команды в ответе")]
        IncorrectResponseCommandType = -6,

        /// <summary>
        /// From here the values are positive and mostly step by one, with a gap at 0x0D and a jump
        /// from 0x13 to 0x20.
        /// </summary>
        [Description("Некорректный статус ККТ")]
        IncorrectKktStatus = 0x01,
        [Description("В команде указан неверный номер функции")]
        IncorrectFunctionNumber = 0x02,
        [Description("Некорректный формат или параметр команды")]
        IncorrectCommandFormat = 0x03,
        [Description("Переполнение буфера коммуникационного порта")]
        BufferOverflow = 0x04,
        [Description("Таймаут при передаче байта информации")]
        Timeout = 0x05,
        [Description("В протоколе указан неверный пароль")]
        IncorrectPassword = 0x06,
        /// <summary>
        /// This has the same Description text as CRCError, so only the numeric value, not the text
        /// shown to a user, tells the two apart.
        /// </summary>
        [Description("Ошибка контрольной суммы в команде")]
        IncorrectCRC = 0x07,
        [Description("Чековая лента закончилась.")]
        PaperEnd = 0x08,
        [Description("Принтер не готов")]
        PrinterNotReady = 0x09,
        [Description("Текущая смена больше 24 часов. Установка даты времени больше чем на 24 часа.")]
        ShiftExpired = 0x0A,
        [Description("Разница во времени, ККТ и указанной в команде начала работы, больше 8 минут")]
        DateTimeNotSynchronized = 0x0B,
        [Description("Вводимая дата более ранняя, чем дата последней фискальной операции")]
        IncorrectDate = 0x0C,
        [Description("В кассе недостаточно наличности.")]
        NotEnoughtCash = 0x0E,
        [Description("Для выполнения команды необходимо закрыть смену")]
        CloseShiftRequired = 0x0F,
        [Description("Нет данных в журнале")]
        NoJournalData = 0x10,
        [Description("Ошибка контрольной ленты")]
        ControlTapeError = 0x11,
        [Description("Ошибка посылки данных в ОФД")]
        OfdSendError = 0x12,
        [Description("Критическая ошибка обновления")]
        UpdateCriticalError = 0x13,
        [Description("Фатальная ошибка ККТ")]
        FatalError = 0x20,

        /// <summary>
        /// No member lies between 0x21 and 0x40, so this block starts at 0x41. There are further
        /// gaps at 0x4F, 0x53, 0x5A to 0x5F, 0x65 to 0x71, 0x76 to 0x7B and 0x7D.
        /// </summary>
        [Description("Некорректный формат или параметр команды ФН")]
        IncorrectFnParameter = 0x41,
        [Description("Некорректное состояние ФН")]
        IncorrectFnState = 0x42,
        [Description("Ошибка ФН")]
        FnError = 0x43,
        [Description("Ошибка КС (Криптографического сопроцессора) в составе ФН")]
        CryptoFnError = 0x44,
        [Description("Исчерпан временной ресурс использования ФН")]
        FnDateEnd = 0x45,
        [Description("ФН переполнен")]
        FnOverflowe = 0x46,
        [Description("Неверные дата или время в ФН")]
        IncorrectFnDateTime = 0x47,
        [Description("Нет запрошенных данных в ФН")]
        NoFnData = 0x48,
        [Description("Некорректное значение параметров команды ФН")]
        IncorrectFnParameterCommand = 0x49,
        [Description("Некорректная команда ФН")]
        IncorrectFnCommand = 0x4A,
        [Description("ККТ передает в ФН данные, которые должен формировать ФН")]
        KktTransferDataToFnError1 = 0x4B,
        [Description("ККТ передает в ФН данные, которые уже были переданы в составе данного документа")]
        KktTransferDataToFnError2 = 0x4C,
        [Description("Отсутствуют данные, необходимые для корректного учета в ФН")]
        NoDataToFnRecord = 0x4D,
        [Description("Количество позиций в документе ФН превысило допустимый предел")]
        MaxFnPositionsReached = 0x4E,
        [Description("Превышен размер данных TLV")]
        TLVDataOverflow = 0x50,
        [Description("Нет транспортного соединения")]
        NoConnection = 0x51,
        [Description("Исчерпан ресурс КС")]
        KsEnd = 0x52,
        [Description("Ресурс 30 дневного хранения для документов для ОФД исчерпан")]
        TimeoutAnswerFromOfd = 0x54,
        [Description("Время нахождения в очереди самого старого сообщения на выдачу более 30 календарных дней.")]
        OldestMessageMoreThan30DaysInQueue = 0x55,
        [Description("Продолжительность смены ФН более 24 часов")]
        FnShiftExpired = 0x56,
        [Description("Разница более чем на 5 минут отличается от разницы, определенной по внутреннему таймеру ФН.")]
        MoreThan5MinutesDiffBetweenKktAndFn = 0x57,
        [Description("Некорректный реквизит, переданный ККТ в ФН")]
        IncorrectProps1 = 0x58,
        [Description("Переданный в ФН реквизит не соответствует установкам при регистрации")]
        IncorrectProps2 = 0x59,
        [Description("Неверное сообщение от ОФД")]
        IncorrectOfdMessage = 0x60,
        [Description("Нет связи с ФН")]
        NoFnConnection = 0x61,
        [Description("Ошибка обмена с ФН")]
        FailedExchangeFn = 0x62,
        [Description("Слишком длинная команда для посылки в ФН")]
        TooLongCommandToFn = 0x63,
        [Description("Неизвестный ответ сервиса обновления ключей проверки")]
        UnknownAnswerKeyUpdateService = 0x64,
        [Description("Запрещена работа с маркированным товарами. При активации ФН 1.2 не был установлен признак работы с маркированными товарами")]
        MarketGoosProhibited = 0x72,
        [Description("Нарушена правильная последовательность подачи команд для обработки товаров, имеющих КМ")]
        CommandSequenceWithCMHasBeenViolated = 0x73,
        [Description("Работа с маркированными товарами временно заблокирована. Необходимо отослать или выгрузить сформированные уведомления.")]
        WorkWithMarketGoodsIsBlocked = 0x74,
        [Description("Переполнена таблица хранения КМ")]
        KmTableIsOverflow = 0x75,
        [Description("В переданном блоке данных, который должен содержать реквизиты в TLV формате отсутствуют необходимые реквизиты.")]
        MissRequiredProps = 0x7C,
        [Description("В реквизите 2007 содержится КМ, который ранее не проверялся в ФН")]
        Props2007Failed = 0x7E,

        // Имена тех же кодов в других файлах драйвера
        Success = NoError,
        /// <summary>
        /// Each alias has the same value as the member it names, so the two compare equal, and a
        /// switch cannot list both as case labels. When two names share a value, ToString and
        /// Enum.GetName may return either one. The aliases carry no Description, so looking up the
        /// attribute through the name that ToString returns can find none.
        /// </summary>
        WrongAnswer = DataError,
        WrongCommand = IncorrectResponseCommandType,
        CommandTimeout = Timeout,
        InvalidState = IncorrectKktStatus,
        InvalidFormat = IncorrectCommandFormat,
        InvalidParameter = IncorrectFnParameter,
        FRErrorFn = FnError,
        OfdExchangeError = OfdSendError
    }
}
