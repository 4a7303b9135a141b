using System.Text;

/// <summary>
/// Константы протокола обмена с ККТ VikiPrint: кадр, разделитель полей, кодировка текста
/// </summary>
internal static class HardwareConstants
{
    /// <summary>Разделитель полей (FS)</summary>
    public const byte SEPARATOR = 0x1C;

    /// <summary>Конец данных запроса (ETX), за ним контрольная сумма</summary>
    public const byte EOT = 0x03;

    /// <summary>Пароль связи</summary>
    public const string PASSWORD = "PIRI";

    /// <summary>Кодовая страница текста</summary>
    public const int CodePage = 1251;

    public const string EncodingName = "windows-1251";

    public static readonly Encoding ENCODING = Encoding.GetEncoding(CodePage);
}

/// <summary>
/// Разделитель полей и кодировка под именами команд позиции чека
/// </summary>
internal static class SerialConsts
{
    public const byte FS = HardwareConstants.SEPARATOR;
}

/// <summary>
/// Разделитель полей и кодировка под именами команд печати
/// </summary>
internal static class VikiPrintStrings
{
    public const byte SeparatorChar = HardwareConstants.SEPARATOR;

    public const string CodingPageName = HardwareConstants.EncodingName;

    /// <summary>Наибольшая длина дополнительного реквизита чека</summary>
    public const int MaxAdditionalAttributeLen = 16;
}

/// <summary>
/// Разделитель полей и кодировка под именами команд регистрации и отчётов
/// </summary>
internal static class Consts
{
    public const byte ValueDelimiter = HardwareConstants.SEPARATOR;

    public const int CodePageCp866 = HardwareConstants.CodePage;
}

/// <summary>
/// Кодировка под именем команд маркировки
/// </summary>
internal static class Encodings
{
    public const int CP1250 = HardwareConstants.CodePage;
}
