namespace Melmebex.FiscalRegister.ShtrihM.Enums
{
    public enum eFnCurrentDocument
    {
        /// <summary>
        /// 1 Отчет о регистрации ККТ
        /// </summary>
        KktRegReport = 1,  
        /// <summary>
        /// 2 Отчет об открытии смены
        /// </summary>
        OpenShift = 2,  
        /// <summary>
        /// 4 Кассовый чек
        /// </summary>
        Receipt = 4, 
        /// <summary>
        /// 8 Отчет о закрытии смены
        /// </summary>
        CloseShift = 8, 
        /// <summary>
        /// 16 Отчет о закрытии фискального режима
        /// </summary>
        CloseFiscalMode = 16, 
        /// <summary>
        /// 17 Отчет о текущем состоянии расчетов
        /// </summary>
        StrongReport = 17,  
        /// <summary>
        /// 18 Изменение параметров регистрации после смены ФН
        /// </summary>
        ChangeKktParamAfterChangeFn = 18, 
        /// <summary>
        /// 19 Изменение параметров регистрации ККТ
        /// </summary>
        ChangeKktParam = 19, 
        /// <summary>
        /// 20 Кассовый чек коррекции
        /// </summary>
        CorrectionReceipt = 20, 
        /// <summary>
        /// 21 БСО коррекции
        /// </summary>
        BSOCorrection = 21, 
        /// <summary>
        /// 23 Отчет о текущем состоянии расчетов
        /// </summary>
        CashReport = 23,

        /// <summary>
        /// Нет активного фискального документа
        /// </summary>
        NoFnDoc = 0,
        NONE = NoFnDoc
    }

    /// <summary>
    /// Режим ККТ
    /// </summary>
    enum eMode
    {
        /// <summary>
        /// 0 Выполняется разрешенная команда
        /// </summary>
        Ok = 0,
        /// <summary>
        /// 1 Выдача данных
        /// </summary>
        Data = 1,
        /// <summary>
        /// 2 Открытая смена, 24 часа не кончились
        /// </summary>
        ShiftOpened = 2,
        /// <summary>
        /// 3 Открытая смена, 24 часа кончились
        /// </summary>
        ShiftExpired = 3,
        /// <summary>
        /// 4 Закрытая смена
        /// </summary>
        ShiftClosed = 4,
        /// <summary>
        /// 5 Блокировка по неправильному паролю налогового инспектора
        /// </summary>
        Blocked = 5,
        /// <summary>
        /// 6 Ожидание подтверждения ввода даты
        /// </summary>
        WaitForInputDate = 6,
        /// <summary>
        /// 7 Разрешение изменения положения десятичной точки
        /// </summary>
        AllowingDecimalPointPositionChange = 7,
        /// <summary>
        /// 8 Открытый документ
        /// </summary>
        OpenedReceipt = 8,
        /// <summary>
        /// 9 Режим разрешения технологического обнуления
        /// </summary>
        EnabledResetMode = 9,
        /// <summary>
        /// 10 Тестовый прогон
        /// </summary>
        Test = 10,
        /// <summary>
        /// 11 Печать полного фискального отчета
        /// </summary>
        PrintingFullFiscalReport = 11,
        /// <summary>
        /// 12 Печать операций ЭКЛЗ
        /// </summary>
        PrintingLongEKLZReport = 12,
        /// <summary>
        /// 13 Работа с фискальным подкладным документом
        /// </summary>
        WokingWithFiscalBackingDoc = 13,
        /// <summary>
        /// 14 Печать подкладного документа
        /// </summary>
        PrintingBackingDoc = 14,
        /// <summary>
        /// 15 Фискальный подкладной документ сформирован
        /// </summary>
        FicalDocGenerated = 15,
        DataOutput = Data,
        DataPartsLeft = Data,
        RegistrationWithOpenDoc = OpenedReceipt
    }

    /// <summary>
    /// Расширенные Режим Check in Device
    /// </summary>
    enum eAdvancedMode
    {
        /// <summary>
        /// В лотке есть чековая лента
        /// </summary>
        HasPaper = 0,
        /// <summary>
        /// Пассивное отсутствие чековой ленты
        /// </summary>
        PassiveNoPaper = 1,
        /// <summary>
        /// Активное отсутствие чековой ленты
        /// </summary>
        ActiveNoPaper = 2,
        /// <summary>
        /// После активного отсутствия чековой ленты
        /// </summary>
        AfterActiveNoPaper = 3,
        /// <summary>
        /// Печать данных ФП
        /// </summary>
        PrintFiscalOrder = 4,
        /// <summary>
        /// Выполнение команды, связанной с заполнением буфера печати
        /// </summary>
        PrintOperation = 5,
        ReopenMode = PassiveNoPaper,
        ContinuePrintMode = AfterActiveNoPaper,
        PrintReport = PrintFiscalOrder,
        IssuingCoupon = PrintOperation
    }
}
