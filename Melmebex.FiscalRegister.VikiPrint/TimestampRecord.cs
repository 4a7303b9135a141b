/*
 * Reads a date and an optional time of day from a successful frame. The date is parsed from the
 * start of the data and the time from just after the first separator byte. The constructor parses
 * at once, and Timestamp stays null when the frame failed, is short or has no separator.
 */
using System;
using System.Linq;

/// <summary>
/// Дата и час от кадър
/// </summary>
class TimestampRecord
{
    /// <summary>
    /// Кадър
    /// </summary>
    public FiscalMessage Frame { get; private set; }

    /// <summary>
    /// Дата и час
    /// </summary>
    public DateTime? Timestamp { get; private set; }

    public TimestampRecord(FiscalMessage frame)
    {
        this.Frame = frame;
        ParseTimestamp();
    }

    protected void ParseTimestamp()
    {
        if (!this.Frame.IsSuccess)
            return;

        if (this.Frame.Data.Length < Constants.ach(106))
            return;

        var pos = this.Frame.Data.ToList().IndexOf((byte)Constants.ach(105));
        if (pos == -1)
            return;

        DateTime? date = PrintHelper.ParseDateTime(this.Frame.Data, 0);
        TimeSpan? time = PrintHelper.ParseTimeSpan(this.Frame.Data, pos + 1);

        // When both parts parse, the time is added to the date. If only the date parses, the date
        // alone is used, and if the date fails the result is null.
        this.Timestamp = date.HasValue && time.HasValue
            ? date.Value.AddMilliseconds(time.Value.TotalMilliseconds)
            : date;
    }

    public override string ToString()
    {
        return string.Concat(string.Format(ResourceStrings.GetString(36511), this.Frame),
            string.Format(ResourceStrings.GetString(34468), this.Timestamp));
    }
}
