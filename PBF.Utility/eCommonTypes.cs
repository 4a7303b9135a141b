using System.Reflection;

namespace Melmebex.BankProcessing.PBFUtility
{
    /// <summary>
    /// The numbers are the first command-line argument accepted by Program, for example "2" runs
    /// Pay. The names appear in its log lines, so changing either alters what callers and logs see.
    /// Unknown (0) is always rejected by the parser.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    internal enum eCommandType
    {
        Unknown = 0,
        Ping = 1,
        Pay = 2,
        Refunds = 3,
        Cancel = 4,
        Reconciliation = 5,
        ShortReport = 6,
        FullReport = 7
    }

    /// <summary>
    /// There is no value 5.
    /// </summary>
    internal enum eErrorCodes
    {
        OK = 0,
        ///<summary>При обработке запроса телефона более 90 секунд</summary>
        Timeout = 1,
        ///<summary>При записи информации в лог-файл  произошла ошибка</summary>
        LogError = 2,
        ///<summary>При конвертации строки JSON в объект возникла ошибка</summary>
        SystemError = 3,
        ///<summary>При обработке запроса возникла ошибка</summary>
        RequestError = 4,

        ConfigNotFound = 6,
        ConfigErrorFormat = 7,
        ConfigErrorLog = 8,
        ConfigErrorDevices = 9,
        ConfigErrorDublCOMPorts = 10,
        ConfigErrorOutput = 11,
        ///<summary>При обработке печати возникла ошибка</summary>
        PrintError = 12,
        /// <summary> Нет связи с терминалом</summary>
        ErrorConnect = 13,
        ConfigErrorGUI = 14
    }

    [Obfuscation(Feature = "renaming", Exclude = true)]
    internal enum eOperationCode
    {
        ///<summary>Пот_ребительская операция "Покупка" 1 </summary>
        Pay = 1,
        ///<summary>Отмена операции 4 </summary>
        CancelOperation = 4,
        ///<summary>Предварительная авторизация 15 </summary>
        PreAuthorization = 15,
        ///<summary>Завершение предавторизации 16 </summary>
        FinishPreAuthorization = 16,
        ///<summary>Пинг сервера 26 </summary>		
        Ping = 26,
        ///<summary>Отмена предварительной авторизации 28 </summary>
        CancelPreAuth = 28,
        ///<summary>Операция возврата 29 </summary>
        Refunds = 29,
        ///<summary>Экстренная отмена 53 </summary>
        EmergencyCancel = 53,
        ///<summary>Рез_конциляция по запросу кассира 59 </summary>
        ResultReconciliation = 59,
        ///<summary>Администраторская команда: 63 </summary>
        UserCommand = 63
    }

    [Obfuscation(Feature = "renaming", Exclude = true)]
    internal enum eStatusCodes
    {
        /// <summary> Unknown</summary>
        Undefined = 0,
        ///<summary>Операция успешно завершена 1</summary>
        Success = 1,
        ///<summary>Ошибка в ходе выполнения операции 16</summary>
        Denied = 16,
        ///<summary>Операция прошла в оффлайне  17</summary>
        DoneWithOffline = 17,
        ///<summary>Нет связи с терминалом 34</summary>
        NoConnection = 34,
        ///<summary>Операция отменена 53</summary>
        OperationAborted = 53
    }

    /// <summary>
    /// These are numbered 20 to 22, apart from eCommandType.ShortReport and FullReport (6 and 7).
    /// The two enums must not be converted into one another by value.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    internal enum eUserCommands
    {
        /// <summary> Краткий итог</summary>
        ShortReport = 20,

        /// <summary> Полный итог</summary>
        FullReport = 21,

        /// <summary> Копия последнего чека</summary>
        ReceiptCopy = 22
    }
}
