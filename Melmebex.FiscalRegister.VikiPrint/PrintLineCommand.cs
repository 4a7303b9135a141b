/*
 * Builds a PrintBarcode payload for one line. It holds four integer fields and then the text,
 * joined by SeparatorChar. The defaults are 6 line feeds, image index 255 and QR index 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Melmebex.FiscalRegister.VikiPrint.Enums;

class PrintLineCommand : PrintCommand
{
    public PrintLineCommand(string title, int fontIndex, int lineFeeds = 6, int imageIndex = 255, int qrCodeIndex = 0)
        : base(eCommandType.PrintBarcode, GetData(title, fontIndex, lineFeeds, imageIndex, qrCodeIndex))
    {
    }

    static byte[] GetData(string title, int fontIndex, int lineFeeds, int imageIndex, int qrCodeIndex)
    {
        var result = new List<byte>();

        // The payload order is qrCodeIndex, lineFeeds, imageIndex, fontIndex, which differs from
        // the constructor's parameter order. Changing the order here would shift every field.
        result.AddRange(ByteConversionExtensions.IntToBytes(qrCodeIndex, false));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.IntToBytes(lineFeeds, false));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.IntToBytes(imageIndex, false));
        result.Add(VikiPrintStrings.SeparatorChar);

        result.AddRange(ByteConversionExtensions.IntToBytes(fontIndex, false));
        result.Add(VikiPrintStrings.SeparatorChar);

        // The title comes last with no separator after it.
        result.AddRange(Encoding.GetEncoding(VikiPrintStrings.CodingPageName).GetBytes(title));

        return result.ToArray();
    }
}
