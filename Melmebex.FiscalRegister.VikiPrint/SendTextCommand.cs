/*
 * Builds the payload for a send-text command as three fields, each ending in
 * Consts.ValueDelimiter: the text and additional text encoded together by PrintHelper.EncodeText,
 * then the tag and the description in code page 866.
 */
using System.Collections.Generic;
using System.Text;
using Melmebex.FiscalRegister.VikiPrint;
using Melmebex.FiscalRegister.VikiPrint.Enums;

class SendTextCommand : PrintCommand
{
    public SendTextCommand(string text = null, string additionalText = null, string tag = null, string description = null) : base(eCommandType.SendText, CreateData(text, additionalText, tag, description))
    {
    }

    private static byte[] CreateData(string text = null, string additionalText = null, string tag = null, string description = null)
    {
        byte[] textByteArray;
        byte[] descriptionByteArray;
        byte[] tagByteArray;

        var data = new List<byte>();

        textByteArray = PrintHelper.EncodeText(text, additionalText);
        data.AddRange(textByteArray);
        data.Add(Consts.ValueDelimiter);

        // A null or empty tag or description becomes just the delimiter, so the field count stays
        // the same.
        if (string.IsNullOrEmpty(tag))
            tagByteArray = new byte[] { Consts.ValueDelimiter };
        else
            tagByteArray = ByteConversionExtensions.AppendByte(Encoding.GetEncoding(Consts.CodePageCp866).GetBytes(tag), Consts.ValueDelimiter);

        if (string.IsNullOrEmpty(description))
            descriptionByteArray = new byte[] { Consts.ValueDelimiter };
        else
            descriptionByteArray = ByteConversionExtensions.AppendByte(Encoding.GetEncoding(Consts.CodePageCp866).GetBytes(description), Consts.ValueDelimiter);

        data.AddRange(tagByteArray);
        data.AddRange(descriptionByteArray);

        return data.ToArray();
    }
}
