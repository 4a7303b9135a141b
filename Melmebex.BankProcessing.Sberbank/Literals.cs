// ReSharper disable InconsistentNaming
namespace Melmebex.BankProcessing.Sberbank
{
    /// <summary>
    ///     Тексты журнала, форматы, подписи слипа и описания кодов результата терминала Сбербанк
    /// </summary>
    internal static class Literals
    {
        #region Данные

        public const string ANSWER_FILE_NAME = "answer.txt";
        public const string SLIP_ENCODING = "windows-1251";
        public const string DATE_FORMAT = "dd.MM.yyyy HH:mm";
        public const string TRANS_DATE_FORMAT = "dd.MM.yyyy HH:mm:ss";
        public const string TRANS_DATE_CULTURE = "ru-RU";
        public const string UNMARSHALLING_ERROR = "ошибка разбора ответа";

        // Текст сообщения терминала (в нижнем регистре)
        public const string EXCLAMATION_X = "карта вставлена";
        public const string EXCLAMATION_Y = "введите пин";
        public const string EXCLAMATION_Z = "извлеките карту";

        #endregion

        #region Форматы

        public const string PAYMENT_STARTED_FORMAT = "Оплата на сумму {0} коп.{1}";
        public const string ANNULATION_STARTED_FORMAT = "Отмена (возврат) на сумму {0} коп., RRN {1}{2}";
        public const string REPORT_STARTED_FORMAT = "Отчёт {0}{1}";
        public const string OPERATION_NUMBER_FORMAT = ", команда {0}";
        public const string PRINTING_RESULT_XX_MESSAGE = "Операция прервана, код результата {0}";
        public const string RESULT_CODE_FORMAT = "{0} (код {1})";
        public const string OPERATION_ERROR_FORMAT = "{0}: {1}";
        public const string SET_TERMINAL_STATE_ERROR_FORMAT = "Ошибка освобождения терминала после операции {0}, результат {1}";
        public const string CALLBACK_FORMAT = "Сообщение терминала: тип {0}, текст '{1}', параметров {2}";
        public const string DBP_2 = "Результат отчёта: {0}, {1}";
        public const string TERMINAL_NUMBER_RESULT = "Номер терминала запрошен, код {0}";
        public const string TERMINAL_STATE_FORMAT = "Состояние терминала: {0}";
        public const string TERMINAL_NUMBER_FORMAT = "Номер терминала: {0}";
        public const string CONVERTING_SLIP_ENCODING = "Обработка слипа: {0}";

        #endregion

        #region Журнал

        public const string PAYMENT_STARTED = "Оплата запущена";
        public const string ANNULATION_STARTED = "Отмена (возврат) запущена";
        public const string REPORT_STARTED = "Отчёт запущен";
        public const string CANCEL_REQUESTED = "Запрошено прерывание операции";
        public const string OPERATION_CANCELLED = "Операция прервана";
        public const string PROCESS_WAS_FINISHED_WITHOUT_EXCEPTIONS = "Операция завершена без ошибок";
        public const string CANT_ALLOCATE_X_BYTES_FOR_THE_OPERATION_ANSWER = "Не удалось выделить память для ответа терминала";
        public const string MARSHALAS_XXXXXX = "Слип терминала: ";
        public const string TRANSACTION_RESULT_XXXXXX = "Результат операции: ";
        public const string NULL_POINTER_ANSWER = "Терминал не вернул ответ";
        public const string NULL_POINTER_ERROR = "Нет ответа терминала";
        public const string CHECK_TERMINAL_STATE = "Проверка состояния терминала";
        public const string CHECK_TERMINAL_STATE_DONE = "Проверка состояния терминала завершена";
        public const string CHECK_TERMINAL_STATE_ERROR = "Ошибка проверки состояния терминала";
        public const string RESPONSE_FILE_FOUND_START = "Найден файл ответа терминала '";
        public const string RESPONSE_FILE_FOUND_END = "'";
        public const string RESPONSE_FILE_CONTENT = "Содержимое файла ответа: ";
        public const string EMPTY_RESPONSE = "пусто";
        public const string RESPONSE_TEXT_PREFIX = "\n";
        public const string BUILD_SLIP_ERROR = "Ошибка формирования слипа";

        #endregion

        #region Слип

        public const string PAY = "ОПЛАТА";
        public const string RETUEN = "ОТМЕНА";
        public const string REFUND = "ВОЗВРАТ";
        public const string RECEIPT = "СВЕРКА ИТОГОВ";
        public const string SBANK = "Сбербанк, терминал";
        public const string FORM_OF_PAYMENT_CARD = "Оплата банковской картой";
        public const string CARD_BIN = "Карта";
        public const string SUM = "Сумма";
        public const string RETURN_CODE = "Ответ";
        public const string AUTH_CODE = "Код авторизации";
        public const string RRN = "RRN";
        public const string CHECK = "Чек";
        public const string PAYMENT_UNSUCSESSFUL = "ОПЕРАЦИЯ НЕ ВЫПОЛНЕНА";
        public const string CANCELLED_DUE_TO_TERMINAL_ERROR_TRY_AGAIN = "Ошибка терминала, повторите";

        #endregion

        #region Коды результата

        public const string STS_NOINIT = "Библиотека терминала не инициализирована";
        public const string STS_WRONG_CMD = "Неверная команда";
        public const string STS_CAN_NOT_CONNECT = "Нет связи с терминалом";
        public const string STS_COM_PORT_ERR = "Ошибка COM-порта";
        public const string STS_BUSY = "Терминал занят";
        public const string STS_NETWORK_ERROR = "Ошибка сети";
        public const string STS_INIT_FILE_NOT_FOUND = "Не найден файл настроек терминала";
        public const string STS_NO_DEVICES = "Терминал не найден";
        public const string STS_BUFF_TOO_SMALL = "Мал буфер ответа";
        public const string STS_MEMORY_FAIL = "Ошибка памяти";
        public const string STS_MULTI_ID_NOT_ACTIVE = "Мультимерчант не активен";
        public const string STS_ERR_OPEN_POS_DEV = "Ошибка открытия пин-пада";
        public const string STS_PP_TO = "Пин-пад не отвечает";
        public const string STS_PP_NOCARD = "Карта не вставлена";
        public const string STS_PP_BADCARD = "Карта не читается";
        public const string STS_HOST_TO = "Банк не отвечает";
        public const string STS_HOST_INV_REC = "Неверный ответ банка";
        public const string STS_HOST_INV_CARD = "Карта отклонена банком";
        public const string STS_HOST_ERROR = "Ошибка банка";
        public const string STS_ERROR = "Ошибка терминала";
        public const string STS_BAD_RESP = "Неверный ответ терминала";
        public const string STS_MONEY_OUT = "Недостаточно средств";
        public const string STS_CHECK_TERMINAL = "Проверьте терминал";
        public const string STS_WRONG_SIGN = "Неверная подпись";
        public const string STS_HOST_NADO_SVERKA = "Нужна сверка итогов";
        public const string STS_PIN_BLOCK = "ПИН заблокирован";
        public const string STS_SOCK_NOT_INIT = "Сокет не инициализирован";
        public const string STS_SOCK_CREATE_ERR = "Ошибка создания сокета";
        public const string STS_SOCK_CONN_ERR = "Ошибка соединения с банком";
        public const string STS_SOCK_SEND_ERR = "Ошибка передачи";
        public const string STS_SOCK_TIMEOUT = "Время ожидания ответа банка истекло";
        public const string STS_SOCK_RECV_ERR = "Ошибка приёма";
        public const string STS_SBNK_IPADDR_FORMAT = "Неверный адрес банка";
        public const string STS_SOCK_ALREADY_OPENED = "Соединение уже открыто";
        public const string STS_NOT_IMPL = "Операция не поддерживается";
        public const string UNKNOWN_ERROR = "Неизвестная ошибка";

        #endregion
    }
}
