/*
 * Turns a device frame into a ReportEnvelope, and the constructor parses at once, so Details is
 * filled by the time construction ends. A failed frame, or one with fewer than three data bytes,
 * keeps the empty envelope created at declaration, and the short case also logs a warning.
 * Otherwise the bytes are decoded as text and split on the separator character. The first three
 * fields then fill Info, Details and the document's Footer and Header.
 */
using System.Collections;
using NLog;
using Melmebex.Core.Helpers;

/// <summary>
/// Запис с подробности за отчет
/// </summary>
class DetailedRecord
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Кадър
    /// </summary>
    public FiscalMessage Frame { get; private set; }

    /// <summary>
    /// Подробности
    /// </summary>
    public ReportEnvelope Details { get; private set; } = new ReportEnvelope();

    public DetailedRecord(FiscalMessage frame)
    {
        this.Frame = frame;
        ParseDetails();
    }

    protected void ParseDetails()
    {
        if (!this.Frame.IsSuccess)
            return;

        if (this.Frame.Data.Length < 3)
        {
            logger.Warn(ResourceStrings.GetString(36432));
            return;
        }

        // A fresh envelope replaces the initial one only after the success and length checks pass.
        this.Details = new ReportEnvelope();

        string text = System.Text.Encoding.GetEncoding(ResourceStrings.GetString(36716)).GetString(this.Frame.Data, 0, this.Frame.Data.Length);
        string[] fields = text.Split(new char[] { (char)Constants.ach(105) });

        this.Details.Document = new ReportDocument();

        // With fewer than three fields the envelope holds only a blank document. A field that does
        // not parse as an unsigned number leaves its property at the default.
        if (fields.Length < 3)
            return;

        uint info;
        if (uint.TryParse(fields[0], out info))
            this.Details.Info = (Options)(int)info;

        uint features;
        if (uint.TryParse(fields[1], out features))
            this.Details.Details = (Features)(int)features;

        uint flags;
        if (uint.TryParse(fields[2], out flags))
        {
            // The flag value becomes a bit array over its four bytes. The helper is then called
            // with offsets 0 and 4 and a count of 4 each, giving Footer and Header.
            BitArray bits = new BitArray(System.BitConverter.GetBytes(flags));
            this.Details.Document.Footer = (Category)ByteConversionExtensions.BitArraySliceToInt(bits, 0, 4);
            this.Details.Document.Header = (OperationMode)ByteConversionExtensions.BitArraySliceToInt(bits, 4, 4);
        }
    }

    public override string ToString()
    {
        return string.Concat(string.Format(ResourceStrings.GetString(36240), this.Frame),
            ResourceStrings.GetString(36287),
            this.Details == null ? null : Extensions.ToJson(this.Details, false, false, false, true));
    }
}
