/*
 * Builds an FSFlashStorage command from the code 0x52 and a single number n, with a zero byte
 * after each of the two fields.
 */
using Melmebex.FiscalRegister.VikiPrint.Enums;
using System.Collections.Generic;

internal class IntegerCommand2 : PrintCommand
{
    /// <summary>
    /// With no argument, n is 1, so the payload carries 0x52 and then 1.
    /// </summary>
    public IntegerCommand2(int n = 1)
        : base(
        eCommandType.FSFlashStorage,
        CreateRequestData(n))
    {
    }
    static byte[] CreateRequestData(int n)
    {
        var result = new List<byte>();

        result.AddRange(ByteConversionExtensions.IntToBytes(0x52, false));
        result.Add((byte)0x00);
        result.AddRange(ByteConversionExtensions.IntToBytes(n, false));
        result.Add((byte)0x00);

        return result.ToArray();
    }
}
