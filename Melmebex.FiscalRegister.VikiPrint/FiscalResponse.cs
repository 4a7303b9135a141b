/*
 * Reads a device reply frame into a command code, a text payload and one typed result chosen by
 * that code. The constructor stores the frame, takes an optional known code and parses at once, so
 * all properties are set by the end of construction. The code comes from the caller or from the
 * text before the first separator byte. The payload is the text after that separator, and a switch
 * on the code fills at most one of Sequence, Status and ResultCode, Shift, ShiftDetails, ItemData,
 * TlvData, OperationData or OperationItem. Anything that fails to parse is left null or at its
 * default.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using NLog;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices.FiscalRegister;

/// <summary>
/// Отговор на фискалното устройство
/// </summary>
class FiscalResponse
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Кадър
    /// </summary>
    public FiscalMessage Frame { get; private set; }

    /// <summary>
    /// Код на командата
    /// </summary>
    public string Code { get; private set; }

    /// <summary>
    /// Данни
    /// </summary>
    public string Payload { get; private set; }

    public uint? Sequence { get; private set; }

    /// <summary>
    /// Смяна
    /// </summary>
    public ShiftInfo Shift { get; private set; }

    public BackupRecord ShiftDetails { get; private set; }

    public FileRecord OperationData { get; private set; }

    public TimeRecord ItemData { get; private set; }

    public TLVData TlvData { get; private set; }

    /// <summary>
    /// Състояние
    /// </summary>
    public eFiscalStatus? Status { get; private set; }

    public FiscalAlert? ResultCode { get; private set; }

    public ShiftOperationItemBase OperationItem { get; private set; }

    /// <summary>
    /// A code of 0 means none was given, so it will be read from the frame. Any other value is kept
    /// as text and overrides what the frame holds.
    /// </summary>
    public FiscalResponse(FiscalMessage frame, int code = 0)
    {
        this.Frame = frame;
        if (code != 0)
            this.Code = code.ToString();
        ParseResponse();
    }

    protected void ParseResponse()
    {
        if (!this.Frame.IsSuccess)
            return;

        if (this.Frame.Data.Length < 3)
        {
            logger.Warn(ResourceStrings.GetString(36602));
            return;
        }

        // Finds the first separator byte. With no separator and no caller code there is nothing to
        // split, so parsing stops.
        var pos = this.Frame.Data.ToList().IndexOf((byte)Constants.ach(105));
        if (pos == -1 && string.IsNullOrEmpty(this.Code))
            return;

        // A caller code is kept. Otherwise the bytes before the separator are decoded, and a
        // separator at position 0 yields an empty code, which ends parsing below.
        this.Code = this.Code ?? System.Text.Encoding.GetEncoding(ResourceStrings.GetString(36784)).GetString(this.Frame.Data, 0, pos);
        if (string.IsNullOrEmpty(this.Code))
            return;

        int code;
        // A code that is not an integer is logged and leaves Payload and every result property
        // unset.
        if (!int.TryParse(this.Code, out code))
        {
            logger.Warn(string.Concat(ResourceStrings.GetString(36800), this.Code, ResourceStrings.GetString(36858)));
            return;
        }

        // The payload starts just after the separator and stops one byte short of the end of the
        // data. For example, with 10 bytes and the separator at 2 it covers bytes 3 to 8, and byte
        // 9 is left out. With a caller code and no separator (pos -1), it covers all bytes but the
        // last. Math.Max stops the count going negative when the separator is the last byte.
        this.Payload = System.Text.Encoding.GetEncoding(ResourceStrings.GetString(36784)).GetString(this.Frame.Data, pos + 1, Math.Max(0, this.Frame.Data.Length - (pos + 2)));

        switch (code)
        {
            // Status comes from the first field through the helper, with offset 0 and count 4.
            // ResultCode comes from the third field and is set only when that field exists and
            // parses.
            case 9:
                {
                    string[] fields = this.Payload.Split(new char[] { (char)Constants.ach(105) });
                    if (fields.Length == 0)
                        return;

                    uint flags;
                    if (uint.TryParse(fields[0], out flags))
                    {
                        BitArray bits = new BitArray(BitConverter.GetBytes(flags));
                        this.Status = (eFiscalStatus)ByteConversionExtensions.BitArraySliceToInt(bits, 0, 4);
                    }

                    uint alert;
                    if (fields.Length <= 2 || !uint.TryParse(fields[2], out alert))
                        return;

                    this.ResultCode = (FiscalAlert)(int)alert;
                    return;
                }
            // The whole payload must be one unsigned number, otherwise Sequence stays null.
            case 7:
                {
                    uint sequence;
                    if (string.IsNullOrEmpty(this.Payload) || !uint.TryParse(this.Payload, out sequence))
                        return;

                    this.Sequence = sequence;
                    return;
                }
            // Needs at least three fields even though only two are read. The number is set only if
            // it parses, and the state is set only if it parses.
            case 21:
                {
                    string[] fields = this.Payload.Split(new char[] { (char)Constants.ach(105) });
                    if (fields.Length < 3)
                        return;

                    this.Shift = new ShiftInfo();

                    uint number;
                    if (uint.TryParse(fields[0], out number))
                        this.Shift.Number = number;

                    uint state;
                    if (!uint.TryParse(fields[1], out state))
                        return;

                    // Only a raw state of exactly 1 maps to 1, and every other number maps to 0.
                    // For example, 2 gives 0.
                    this.Shift.State = (eShiftState)(state == 1 ? 1 : 0);
                    return;
                }
            // Field 0 is skipped. Fields 1 and 2 give the backup id and size, field 3 a date, and
            // an optional field 4 a time of day.
            case 19:
                {
                    string[] fields = this.Payload.Split(new char[] { (char)Constants.ach(105) });
                    if (fields.Length < 4)
                        return;

                    this.ShiftDetails = new BackupRecord();

                    uint backupId;
                    if (uint.TryParse(fields[1], out backupId))
                        this.ShiftDetails.BackupId = backupId;

                    uint backupSize;
                    if (uint.TryParse(fields[2], out backupSize))
                        this.ShiftDetails.BackupSize = backupSize;

                    DateTime date;
                    // If the date fails to parse, BackupDate stays unset even when the id and size
                    // were filled.
                    if (!DateTime.TryParseExact(fields[3], ResourceStrings.GetString(34545), new CultureInfo(ResourceStrings.GetString(34304)), DateTimeStyles.None, out date))
                        return;

                    TimeSpan time;
                    // A time that parses is added to the date. A missing fifth field or a bad time
                    // leaves just the date.
                    if (fields.Length >= 5 && TimeSpan.TryParseExact(fields[4], ResourceStrings.GetString(33990), new CultureInfo(ResourceStrings.GetString(34304)), out time))
                    {
                        this.ShiftDetails.BackupDate = date.AddMilliseconds(time.TotalMilliseconds);
                        return;
                    }

                    this.ShiftDetails.BackupDate = date;
                    return;
                }
            // Needs five fields. Label and Separator are copied as raw text, and the three
            // integers are each set only when they parse.
            case 17:
                {
                    string[] fields = this.Payload.Split(new char[] { (char)Constants.ach(105) });
                    if (fields.Length < 5)
                        return;

                    this.ItemData = new TimeRecord();
                    this.ItemData.Label = fields[0];

                    int hours;
                    if (int.TryParse(fields[1], out hours))
                        this.ItemData.Hours = hours;

                    int format;
                    if (int.TryParse(fields[2], out format))
                        this.ItemData.Format = format;

                    this.ItemData.Separator = fields[3];

                    int precision;
                    if (!int.TryParse(fields[4], out precision))
                        return;

                    this.ItemData.Precision = precision;
                    return;
                }
            case 14:
                // Unlike the other cases, this one hands the whole frame data, including the code
                // and separator, to TLVData rather than the payload.
                this.TlvData = new TLVData(this.Frame.Data, true);
                return;
            // These codes carry no result to parse, so only Code and Payload are set.
            case 4:
            case 5:
            case 8:
            case 10:
            case 11:
            case 12:
            case 13:
            case 15:
                return;
            default:
                // The last two checks compare against Constants values and cannot be case labels,
                // so they sit under default. This first one needs four fields, and CreatedAt is
                // set only when both the date and the time parse.
                if (code == Constants.ach(27))
                {
                    string[] fields = this.Payload.Split(new char[] { (char)Constants.ach(105) });
                    if (fields.Length < 4)
                        return;

                    this.OperationData = new FileRecord();

                    uint recordId;
                    if (uint.TryParse(fields[0], out recordId))
                        this.OperationData.RecordId = recordId;

                    this.OperationData.RecordName = fields[1];

                    DateTime date;
                    TimeSpan time;
                    if (!DateTime.TryParseExact(fields[2], ResourceStrings.GetString(34545), new CultureInfo(ResourceStrings.GetString(34304)), DateTimeStyles.None, out date)
                        || !TimeSpan.TryParseExact(fields[3], ResourceStrings.GetString(33990), new CultureInfo(ResourceStrings.GetString(34304)), out time))
                        return;

                    this.OperationData.CreatedAt = date.AddMilliseconds(time.TotalMilliseconds);
                }
                else if (code == Constants.ach(20))
                {
                    // OperationItem is built only when there are at least as many fields as the
                    // Constants threshold. A count or sum that fails to parse becomes 0, so a bad
                    // field still yields an item.
                    string[] fields = this.Payload.Split(new char[] { (char)Constants.ach(105) });
                    if (fields.Length >= Constants.ach(13))
                    {
                        int count;
                        decimal sum;
                        this.OperationItem = new ShiftOperationItemBase
                        {
                            Count = int.TryParse(fields[Constants.ach(106)], out count) ? count : 0,
                            Sum = decimal.TryParse(fields[Constants.ach(51)], (NumberStyles)Constants.ach(64), CultureInfo.InvariantCulture, out sum) ? sum : decimal.Zero
                        };
                    }
                }
                return;
        }
    }

    /// <summary>
    /// Builds a one-line description from the frame, the code and each parsed part that is present.
    /// Absent parts add empty text, so the output shows only what the reply carried.
    /// </summary>
    public override string ToString()
    {
        return string.Concat(string.Format(ResourceStrings.GetString(33833), this.Frame),
            ResourceStrings.GetString(33905),
            this.Code,
            string.IsNullOrEmpty(this.Payload) ? string.Empty : string.Concat(ResourceStrings.GetString(34199), this.Payload),
            this.Sequence.HasValue ? string.Format(ResourceStrings.GetString(34214), this.Sequence) : string.Empty,
            this.ShiftDetails != null ? string.Format(ResourceStrings.GetString(34229), this.ShiftDetails) : string.Empty,
            this.OperationData != null ? string.Format(ResourceStrings.GetString(34242), this.OperationData) : string.Empty,
            this.Shift != null ? string.Format(ResourceStrings.GetString(34276), this.Shift) : string.Empty,
            this.Status.HasValue ? string.Format(ResourceStrings.GetString(34292), this.Status) : string.Empty);
    }
}
