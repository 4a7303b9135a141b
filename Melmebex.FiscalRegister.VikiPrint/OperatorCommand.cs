/*
 * Builds a DrawingText payload: the title encoded in the VikiPrint code page, followed by a
 * separator and the flags as an integer only when the flags are non-zero.
 */
using System.Collections.Generic;
using System.Text;

using Melmebex.FiscalRegister.VikiPrint.Enums;

class OperatorCommand : PrintCommand
{
    public OperatorCommand(string title, ReportFlags flags = 0)
        : base(eCommandType.DrawingText, GetData(title, flags))
    {
    }

    static byte[] GetData(string title, ReportFlags flags)
    {
        var result = new List<byte>();
            
        result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(title));

        // With no flags the payload is the text alone, with no trailing separator.
        if (flags == 0)
            return result.ToArray();

        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.IntToBytes((int)flags, false));

        return result.ToArray();
    }
}
