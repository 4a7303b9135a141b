/*
 * Helpers for the command layer. They read date and time fields from reply buffers, join text into
 * parameter bytes, map barcode types, produce frame sequence numbers, and turn error codes into
 * message text through resource ids. The parsers return null instead of throwing when the buffer
 * is missing, too short or does not match the format. The sequence counter is static state shared
 * by every caller.
 */
using System;
using System.Collections.Generic;
using Melmebex.FiscalRegister.VikiPrint;

static class PrintHelper
{
    /// <summary>
    /// ParseDateTime - прочитане на дата от буфера
    /// </summary>
    public static DateTime? ParseDateTime(byte[] buffer, int start)
    {
        // This empty nullable is returned for a null buffer, a buffer that is too short, or a
        // failed parse.
        DateTime? result = new DateTime?();

        DateTime Date;
        String Str;

        if (buffer == null)
            return result;

        // Exactly 10 bytes are read from start, so start 5 needs a buffer of at least 15 bytes.
        switch (start + 10 <= buffer.Length)
        {
            case false:
                return result;
            case true:
                {
                    Str = HardwareConstants.ENCODING.GetString(buffer, start, 10);

                    // The text must match day, month and four-digit year separated by hyphens,
                    // with no extra characters.
                    var parse = DateTime.TryParseExact(Str, "dd-MM-yyyy", new System.Globalization.CultureInfo("ru-RU"), System.Globalization.DateTimeStyles.None, out Date);

                    if (parse) { return Date; }
                    return result;
                }
        }
    }

    /// <summary>
    /// ParseTimeSpan - прочитане на час от буфера
    /// </summary>
    public static TimeSpan? ParseTimeSpan(byte[] buffer, int start)
    {
        TimeSpan? result = new TimeSpan?();

        TimeSpan Span;
        String Str;

        if (buffer == null)
            return result;

        switch (start + 10 <= buffer.Length)
        {
            case false:
                return result;
            case true:
                {
                    Str = HardwareConstants.ENCODING.GetString(buffer, start, 10);

                    // This uses the same 10-byte window, but the format and culture come from
                    // resource strings.
                    var parse = TimeSpan.TryParseExact(Str, ResourceStrings.GetString(42265), new System.Globalization.CultureInfo(ResourceStrings.GetString(42284)), out Span);

                    if (parse) { return Span; }
                    return result;
                }
        }
    }

    static public byte[] EncodeText(string password, string devicePassword)
    {
        // Empty and null count the same. When both strings are present they are joined device part
        // first, so password "A" with devicePassword "B" yields the bytes of "B:A".
        if (string.IsNullOrEmpty(password) && string.IsNullOrEmpty(devicePassword))
        {
            return new Byte[0];
        }

        if (!string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(devicePassword))
        {
            return HardwareConstants.ENCODING.GetBytes(devicePassword + ":" + password);
        }

        if (!string.IsNullOrEmpty(password) && string.IsNullOrEmpty(devicePassword))
        {
            return HardwareConstants.ENCODING.GetBytes(password);
        }

        if (string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(devicePassword))
        {
            return HardwareConstants.ENCODING.GetBytes(devicePassword);
        }


        return new Byte[0];
    }

    /// <summary>
    /// Any barcode type without its own case is sent as Code128.
    /// </summary>
    static public ResultCode ToResultCode(this Melmebex.Core.Enums.Devices.FiscalRegister.eBarcodeType entry)
    {
        switch (entry)
        {
            case Melmebex.Core.Enums.Devices.FiscalRegister.eBarcodeType.Codabar:
                return ResultCode.Codabar;
            case Melmebex.Core.Enums.Devices.FiscalRegister.eBarcodeType.Ean13:
                return ResultCode.Ean13;
            case Melmebex.Core.Enums.Devices.FiscalRegister.eBarcodeType.FitInShort:
                return ResultCode.FitIn;
            case Melmebex.Core.Enums.Devices.FiscalRegister.eBarcodeType.Planet:
                return ResultCode.Planet;
            case Melmebex.Core.Enums.Devices.FiscalRegister.eBarcodeType.PostNet:
                return ResultCode.Postnet;
            default:
                return ResultCode.Code128;
        }
    }

    /// <summary>
    /// Shared by every PrintCommand. The first call returns 19.
    /// </summary>
    static Byte _id = 18;
    /// <summary>
    /// NextSequence - Идентификации на протоколите
    /// </summary>
    static public byte NextSequence()
    {
        // After 111 the counter drops back to 18. For example, when the previous call returned
        // 111, the next one returns 18 and the one after returns 19.
        if (_id == 111)
        {
            return _id = 18;
        }
        return ++_id;
    }


    #region [GetMessage]
    private const int UnknownMessageId = 42762;

    /// <summary>
    /// Maps an error code number to a resource string id. Codes missing from the table, such as 6
    /// or 10, fall back to UnknownMessageId.
    /// </summary>
    private static readonly Dictionary<int, int> MessageIds = new Dictionary<int, int>
    {
        { 0, 40855 }, { 1, 40874 }, { 2, 40958 }, { 3, 40730 }, { 4, 40767 }, { 5, 40800 },
        { 7, 40075 }, { 8, 40144 }, { 9, 40186 },
        { 11, 39986 }, { 12, 40390 }, { 13, 40271 }, { 14, 39433 }, { 15, 39833 }, { 16, 39879 },
        { 17, 39753 }, { 18, 39067 }, { 19, 39133 }, { 20, 38922 }, { 21, 38953 }, { 22, 38998 },
        { 23, 39378 }, { 24, 39259 }, { 25, 38549 }, { 26, 38571 }, { 27, 38622 }, { 28, 38431 },
        { 29, 38891 }, { 30, 38040 },
        { 33, 38102 }, { 34, 38138 }, { 35, 37957 },
        { 37, 38279 }, { 38, 38330 }, { 39, 38164 }, { 40, 38208 }, { 41, 37510 }, { 42, 37562 },
        { 43, 37380 }, { 44, 37462 }, { 45, 37776 }, { 46, 37827 }, { 47, 37693 }, { 48, 37751 },
        { 49, 37048 }, { 50, 36879 }, { 51, 36931 }, { 52, 37261 }, { 53, 37313 }, { 54, 37138 },
        { 55, 37229 }, { 56, 44711 }, { 57, 44773 }, { 58, 44585 }, { 59, 44661 }, { 60, 44963 },
        { 61, 45039 }, { 62, 44835 }, { 63, 44891 }, { 64, 44160 }, { 65, 44213 }, { 66, 44248 },
        { 67, 44035 },
        { 69, 44091 }, { 70, 44436 }, { 71, 44497 }, { 72, 44340 }, { 73, 43709 },
        { 75, 43581 }, { 76, 43635 }, { 77, 43959 }, { 78, 43807 }, { 79, 43898 },
        { 81, 43218 }, { 82, 43018 }, { 83, 43091 },
        { 85, 43497 }, { 86, 43305 },
        { 88, 43362 }, { 89, 42682 }, { 90, 42522 }, { 91, 42611 },
        { 93, 42914 }, { 94, 42973 }
    };

    /// <summary>
    /// GetMessage - текст на грешката по код
    /// </summary>
    static public string GetMessage(ErrorCode errorCode)
    {
        int messageId;
        // The lookup uses the numeric value of the enum, so a value outside the table still gets
        // the fallback text rather than an exception.
        if (!MessageIds.TryGetValue((int)errorCode, out messageId))
        {
            messageId = UnknownMessageId;
        }
        return ResourceStrings.GetString(messageId);
    }
    #endregion
}
