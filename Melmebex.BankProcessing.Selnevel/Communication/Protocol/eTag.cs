namespace Melmebex.BankProcessing.Selnevel.Communication.Protocol
{
    /// <summary>
    /// Values are BER-TLV tag numbers written as their bytes. For example, 0x1F8026 is 1F 80 26: 1F
    /// means more bytes follow, 80 has its high bit set so another byte follows, and 26 ends the
    /// tag.
    /// </summary>
    internal enum eTag
    {
        /// <summary>
        /// Tags starting with 0x3F have the constructed bit 0x20 set, so MainTag, OperationData and
        /// SlipTLV hold nested TLVs. Tags starting with 0x1F hold plain values.
        /// </summary>
        MainTag = 0x3F70,               // REFERENCE_TaG
        PackageNo = 0x1F01,             // Номер пакета_TaG_HEX
        CommandClass = 0x1F02,          // Класс команды_TaG
        OperationResult = 0x1F03,       // Результат операции_TaG
        OperationCode = 0x1F20,         // Код операции_TaG

        Sum = 0x1F8026,                 // Поле суммы_TaG
        Currency = 0x5F2A,              // Код валюты_TaG
        TerminalNumber = 0x9F1C,        // Tid_TaG

        ReceiptNumber = 0x1F8010,       // Номер чека_TaG
        TransactionNumber = 0x1F8019,   // Номер транзакции_TaG

        RRN = 0x1F800C,                 // RRN_TaG
        AuthCode = 0x89,                // AUTH CODE_TaG                

        ProgressStatus = 0x1F10,         // Статус выполнения_TaG
        OperationData = 0x3F71,         // Данные операции_TaG_DATA

        /// <summary>
        /// The underlying type is int, so a four-byte tag must stay below 0x80000000. 0x1F858129
        /// fits.
        /// </summary>
        FinalOperationResult = 0x1F858129, // Окончательный результат операции_TaG
        OwnerName = 0x5F20,             // Имя держ. карты_1
        CardMask = 0x1F8034,            // Маскированный номер карты_1_должен передаваться в открытом виде или в виде в SHA256. 
        ExpirationDate = 0x5F24,        // Срок действия карты_1
        EMVAuthResponseCode = 0x8A,     // Код результата авторизации по EMV_1
        EMVAID = 0x4F,                  // ИД EMV приложения_1
        EMVApplicationLabel = 0x50,     // Метка EMV приложения_1
        EMVTVR = 0x95,                  // TVR_1
        MCC = 0x9F15,                   // MCC_2
        HostResponseCode = 0x1F801B,    // Код ответа хоста 2
        OperationTimeOnTerminal = 0x9F21,// Время проведения операции на терминале 2
        OperationDateOnTerminal = 0x9A, // Дата проведения операции на терминале 2
        OperationTimeOnHost = 0x1F801D, // Время проведения операции на хосте 2
        OperationDateOnHost = 0x1F801C, // Дата проведения операции на хосте 2
        TerminalSerial = 0x1F858140,    // Серийный номер терминала из внутреннего справочника терминала
        MerchantID = 0x1F858141,        // MerchantID

        // Для подписи данных
        CardNumberSHA256 = 0x1F8059,          //  PAN в формате SHA256 не открывается в зашифрованном входящем пакете.
        CardData = 0x1F805A,                  // В зашифрованный пакет могут быть упакованы следующие данные карты: номер карты, ФИО, срок действия карты. 

        PrintCommandType = 0x1F40,       // Подкласс команды печати

        SlipTLV = 0x3F74,                // TLV Structure with receipt for print
        SlipLine = 0x1F41                // Строка чека
    }
}
