/*
 * Builds the payload for setting the device clock by writing one DateTime twice, once via
 * DateTimeToBytes and once in compact form, each followed by Consts.ValueDelimiter.
 */
using System;
using System.Collections.Generic;
using Melmebex.FiscalRegister.VikiPrint;
using Melmebex.FiscalRegister.VikiPrint.Enums;

class SetDateTimeCommand : PrintCommand
{
    public SetDateTimeCommand(DateTime dateTime) : base(eCommandType.SetDateTime, CreateData(dateTime)) { }

    private static byte[] CreateData(DateTime dateTime)
    {
        var data = new List<byte>();
        data.AddRange(ByteConversionExtensions.DateTimeToBytes(dateTime));
        data.Add(Consts.ValueDelimiter);
        data.AddRange(ByteConversionExtensions.DateTimeToCompactBytes(dateTime));
        data.Add(Consts.ValueDelimiter);

        return data.ToArray();
    }
}
