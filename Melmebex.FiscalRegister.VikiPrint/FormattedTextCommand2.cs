/*
 * Sends a text string with five numeric settings as an FSFlashStorage command. The payload starts
 * with the code 0x49, then the text in the Encodings.CP1250 encoding, then LF, SH, W, X and Y. A
 * zero byte separates each field.
 */
using Melmebex.Core.Helpers;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal class FormattedTextCommand2 : PrintCommand
{
    /// <summary>
    /// When only the text is given, the defaults apply: LF 0, SH 1, W 1, X 0 and Y 0.
    /// </summary>
    public FormattedTextCommand2(string bytes, int LF = 0, int SH = 1, int W = 1, int X = 0, int Y = 0)
        : base(
        eCommandType.FSFlashStorage,
        CreateRequestData(bytes, LF, SH, W, X, Y))
    {
    }

    static byte[] CreateRequestData(
        string bytes,
        int LF,
        int SH,
        int W,
        int X,
        int Y)
    {
        var result = new List<byte>();

        result.AddRange(ByteConversionExtensions.IntToBytes(0x49, false));
        result.Add((byte)0);

        result.AddRange(Encoding.GetEncoding(Encodings.CP1250).GetBytes(bytes));
        result.Add((byte)0);

        result.AddRange(ByteConversionExtensions.IntToBytes(LF, false));
        result.Add((byte)0);
        result.AddRange(ByteConversionExtensions.IntToBytes(SH, false));
        result.Add((byte)0);
        result.AddRange(ByteConversionExtensions.IntToBytes(W, false));
        result.Add((byte)0);

        result.AddRange(ByteConversionExtensions.IntToBytes(X, false));
        result.Add((byte)0);
        // Y is the last field, so no zero byte follows it.
        result.AddRange(ByteConversionExtensions.IntToBytes(Y, false));

        return result.ToArray();
    }
}
