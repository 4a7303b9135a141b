/*
 * Builds an FSFlashStorage command whose payload holds the same date-time twice: first in the full
 * byte form from DateTimeToBytes, then in the compact form, each field closed by a zero byte.
 */
using Melmebex.Core.Helpers;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

internal class DateTimeCommand : PrintCommand
{
    public DateTimeCommand(DateTime dt)
        : base(
        eCommandType.FSFlashStorage,
        CreateRequestData(dt))
    {
    }
    private static byte[] CreateRequestData(DateTime dt)
    {
        var result = new List<byte>();

        result.AddRange(ByteConversionExtensions.DateTimeToBytes(dt));
        result.Add((byte)0x00);

        // Uses the same dt again, so both fields always describe one moment.
        result.AddRange(ByteConversionExtensions.DateTimeToCompactBytes(dt));
        result.Add((byte)0x00);

        return result.ToArray();
    }
}
