/*
 * Decodes a successful frame's data into one record's fields, and the constructor parses at once.
 * The text is split on the separator character, and positional fields fill Sequence, Label, Index,
 * Offset, Amount, Balance, Description and Reference. Each numeric field is set only when it
 * parses, so a bad field keeps its default of 0, or null for Reference. Frames below the byte or
 * field minimums set none of them, and the field shortfall is logged with the count.
 */
using System.Globalization;
using NLog;

/// <summary>
/// Запис от отговор
/// </summary>
class ResponseRecord
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Кадър
    /// </summary>
    public FiscalMessage Frame { get; private set; }

    public int Sequence { get; private set; }

    public string Label { get; private set; }

    public int Index { get; set; }

    public int Offset { get; set; }

    public decimal Amount { get; set; }

    public decimal Balance { get; set; }

    public string Description { get; set; }

    public uint? Reference { get; set; }

    public ResponseRecord(FiscalMessage frame)
    {
        this.Frame = frame;
        ParseRecord();
    }

    protected void ParseRecord()
    {
        if (!this.Frame.IsSuccess)
            return;

        // A frame shorter than the minimum byte count is dropped silently, whereas a short field
        // count is logged.
        if (this.Frame.Data.Length < Constants.ach(22))
            return;

        string text = System.Text.Encoding.GetEncoding(ResourceStrings.GetString(36527)).GetString(this.Frame.Data, 0, this.Frame.Data.Length);
        string[] fields = text.Split(new char[] { (char)Constants.ach(105) });

        if (fields.Length < Constants.ach(74))
        {
            logger.Warn(string.Format(ResourceStrings.GetString(36322), ResourceStrings.GetString(36163), fields.Length));
            return;
        }

        // Field 0 is not read.
        int sequence;
        if (int.TryParse(fields[1], out sequence))
            this.Sequence = sequence;

        this.Label = fields[2];

        int index;
        if (int.TryParse(fields[3], out index))
            this.Index = index;

        int offset;
        if (int.TryParse(fields[4], out offset))
            this.Offset = offset;

        decimal amount;
        // Amount and Balance are parsed with the invariant culture, so the decimal separator does
        // not depend on the machine's locale.
        if (decimal.TryParse(fields[5], (NumberStyles)Constants.ach(64), CultureInfo.InvariantCulture, out amount))
            this.Amount = amount;

        decimal balance;
        if (decimal.TryParse(fields[6], (NumberStyles)Constants.ach(64), CultureInfo.InvariantCulture, out balance))
            this.Balance = balance;

        // Field 7 is skipped, and Description is field 8 copied as raw text.
        this.Description = fields[8];

        uint reference;
        if (uint.TryParse(fields[9], out reference))
            this.Reference = reference;
    }

    public override string ToString()
    {
        return string.Concat(string.Format(ResourceStrings.GetString(35440), this.Frame),
            string.Format(ResourceStrings.GetString(35723), this.Reference),
            string.Format(ResourceStrings.GetString(35780), this.Reference),
            string.Format(ResourceStrings.GetString(35613), this.Reference),
            string.Format(ResourceStrings.GetString(35671), this.Reference),
            ResourceStrings.GetString(35063),
            this.Description);
    }
}
