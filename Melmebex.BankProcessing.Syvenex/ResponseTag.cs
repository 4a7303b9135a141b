/// <summary>
/// Теги TLV-записей в ответах терминала (значения записей - текст, кроме <see cref="DateTime"/>).
/// Ответ с записью <see cref="Result"/> - окончательный, остальные - промежуточные
/// </summary>
internal enum ResponseTag
{
    /// <summary>Текст для экрана кассы</summary>
    Display = 0x01,

    /// <summary>Запрос журнальных данных исходной операции (ответ - jour)</summary>
    JourRequest = 0x02,

    /// <summary>Запрос ввода с кодовой клавиатуры (ответ - mrchNameAddr)</summary>
    CodePadRequest = 0x03,

    /// <summary>Строка слипа</summary>
    SlipLine = 0x04,

    TerminalNo = 0x10,
    Rrn = 0x11,
    AuthCode = 0x12,
    CardNo = 0x13,
    Cardholder = 0x14,

    /// <summary>Сумма в копейках</summary>
    Amount = 0x15,
    ResponseCode = 0x16,
    ResponseText = 0x17,

    /// <summary>Дата и время операции, BCD ГГГГММДДччммсс</summary>
    DateTime = 0x18,
    ReceiptNumber = 0x19,
    MerchantCode = 0x1A,

    /// <summary>Код результата операции (0 - одобрено), признак окончательного ответа</summary>
    Result = 0x20
}
