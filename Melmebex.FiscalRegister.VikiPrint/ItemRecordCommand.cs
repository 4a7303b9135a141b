/*
 * Sends an item name and four numbers as an FSFlashStorage command. The payload is the code 0x48,
 * the name in the Encodings.CP1250 encoding, then the four numbers. Zero bytes separate the
 * fields, with none after the last.
 */
using Melmebex.Core.Helpers;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal class ItemRecordCommand : PrintCommand
{
    /// <summary>
    /// Defaults set encBaudRateSelection to 1, tdAbility to 0 and alignment to 0, so only name and
    /// com must be passed.
    /// </summary>
    public ItemRecordCommand(string name, int com, int encBaudRateSelection = 1, int tdAbility = 0, int alignment = 0)
        : base(
        eCommandType.FSFlashStorage,
        CreateRequestData(name, com, encBaudRateSelection, tdAbility, alignment))
    {
    }

    static byte[] CreateRequestData(string name, int com, int encBaudRateSelection, int tdAbility, int alignment)
    {
        var result = new List<byte>();

        result.AddRange(ByteConversionExtensions.IntToBytes(0x48, false));
        result.Add((byte)0x00);

        result.AddRange(Encoding.GetEncoding(Encodings.CP1250).GetBytes(name));
        result.Add((byte)0x00);

        result.AddRange(ByteConversionExtensions.IntToBytes(encBaudRateSelection, false));
        result.Add((byte)0x00);

        result.AddRange(ByteConversionExtensions.IntToBytes(tdAbility, false));
        result.Add((byte)0x00);

        // com is written after tdAbility, not second as in the constructor, so the payload order
        // is name, encBaudRateSelection, tdAbility, com, alignment.
        result.AddRange(ByteConversionExtensions.IntToBytes(com, false));
        result.Add((byte)0x00);

        result.AddRange(ByteConversionExtensions.IntToBytes(alignment, false));

        return result.ToArray();
    }
}
