/*
 * Register commands, each tagged with a Command attribute whose first argument is a number and
 * whose second is a Russian description. The members have no explicit values, so their underlying
 * integers are their positions counted from 0. Inserting or reordering members shifts those
 * integers for any code that casts or stores them, while the attribute numbers stay as written.
 * The attribute numbers are not unique: 16 appears on OpenSession, BringMoney and RegisterKKT, and
 * 37 on AddGoods and Print, so a number alone does not pick out one member.
 */
using DeviceInterfaces;

namespace Melmebex.FiscalRegister.Mercury.Enums
{
    /// <summary>
    /// Команды ККТ
    /// </summary>
    internal enum eCommandType
    {
        [Command(16, "Внесение денег в ККМ (с выдачей andprint чека)")]
        OpenSession,
        [Command(17, "Закрытие кассового сеанса")]
        CloseSession,
        [Command(13, "Получениe общей информации")]
        GetCommonInfo,
        [Command(2, "Получениe состояния")]
        GetStatus,

        [Command(46, "Открытие смены (Open andprint shift)")]
        OpenShift,
        [Command(49, "Закрытие смены (Close andprint shift)")]
        CloseShift,

        [Command(32, "Открытие платежного документа (Open andprint receipt)")]
        OpenCheck,
        [Command(37, "Добавление товара в документ с позиций (Add andprint goods)")]
        AddGoods,
        [Command(35, "Закрытие чека (Close andprint receipt)")]
        CloseCheck,
        [Command(39, "Аннулирование чека (Abort andprint receipt)")]
        ResetCheck,
        [Command(16, "Внесение денег в ККМ (с выдачей andprint чека)")]
        BringMoney,
        [Command(6, "Выемка денежной наличности по V8.05. Протокол четыре) (с выдачей andprint чека)")]
        WithdrawMoney,
        [Command(41, "Печать данных (text) (Print andprint texts)")]
        PrintText,
        [Command(43, "Печать штрих-кода (BarCode) (Print andprint BarCode)")]
        PrintBarCode,
        /// <summary>
        /// Print reuses number 37 from AddGoods even though its description speaks of bar-code
        /// printing, and PrintBarCode above carries its own number, 43.
        /// </summary>
        [Command(37, "Печать штрих-кода")]
        Print,
        [Command(11, "Отчет о регистрации")]
        ReportStatusOfSettlements,
        [Command(22, "Печать отчета без гашения (итогов смены)")]
        PrintReport,
        [Command(8, "Запрос информации о регистрации(вы пробиванию первого чека)")]
        GetRegistrationInfo,
        [Command(97, "Запрос текущей даты времени")]
        GetDateTime,
        [Command(100, "Запрос информации об установленном драйвере")]
        GetDriverInfo,

        [Command(34, "Закрыть порты")]
        ClosePorts,
        /// <summary>
        /// Marking-code commands take numbers 112 to 118, and no member uses 113.
        /// </summary>
        [Command(112, "Очистка таблицы предварительной проверки кодов маркировок")]
        ClearMarkingCodeValidationTable,
        [Command(114, "Предварительная проверка кода маркировки")]
        CheckMarkingCode,
        [Command(115, "Возвращает результат проверки последнего введенного кода маркировки")]
        GetMarkingCodeCheckResult, 
        [Command(116, "Подтверждение правильности кода маркировки (используется, если задана настройка «Разрешить продажу не промаркированного товара»)")]
        AcceptMarkingCode,
        [Command(117, "Отмена использования переданного ранее кода маркировки")]
        RejectMarkingCode,
        [Command(118, "Прерывание проверки составного кода маркировки")]
        AbortMarkingCodeChecking,

        [Command(55, "Печать копии ФД")]
        PrintFDCopy,
        [Command(7, "Открытие денежного ящика")]
        OpenBox,

        /// <summary>
        /// This entry, RegisterKKT and ReregisterKKT are the members whose descriptions say they
        /// need the tax inspector password.
        /// </summary>
        [Command(9, "Установка времени/даты  (пароль налогового инспектора)")]
        SetDateTime,

        [Command(16, "Регистрация ККТ (пароль налогового инспектора)")]
        RegisterKKT,

        [Command(128, "Перерегистрация ККТ (пароль налогового инспектора)")]
        ReregisterKKT,
        [Command(160, "Печать графического документа по номеру документа из архива ФН")]
        PrintDocFromFN,
    }
}
