/*
 * Packs one text line into an FSFlashStorage command. The row number, flags and text are separated
 * by space characters, not zero bytes.
 */
using Melmebex.Core.Helpers;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal class TextLineCommand : PrintCommand
    {
    public TextLineCommand(int row, string txt, ReportFlags cpl = ReportFlags.Default)
        : base(
        eCommandType.FSFlashStorage, 
        CreateRequestData(row, txt, cpl))
    {
    }

    static byte[] CreateRequestData(int row, string txt, ReportFlags cpl)
    {
        var result = new List<byte>();

        result.AddRange(ByteConversionExtensions.IntToBytes(row, false));
        result.Add((byte)' ');
        // With ReportFlags.None the flags field is left out, which leaves two spaces in a row
        // after the row number.
        if (cpl != ReportFlags.None)
        {
            result.AddRange(ByteConversionExtensions.IntToBytes((int)cpl, false));
        }
        result.Add((byte)' ');
        if (row == 7)
        {
            result.AddRange(Encoding.GetEncoding(Encodings.CP1250).GetBytes("WEB:"));
        }
            // This space is added for every row, not only for row 7.
            result.Add((byte)' ');
        result.AddRange(Encoding.GetEncoding(Encodings.CP1250).GetBytes(txt.Truncate(16)));

        return result.ToArray();
    }
}
