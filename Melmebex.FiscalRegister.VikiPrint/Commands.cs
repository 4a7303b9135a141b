/*
 * Builds the byte frames sent to the fiscal printer. A normal frame is laid out in this order: a
 * sequence byte, the command code as two hex characters, the password text, optional parameter
 * bytes closed by a separator, an end marker, and finally checksum bytes computed over everything
 * before them. The subclasses only build parameter bytes in static helpers and hand them to the
 * base constructor. The sequence byte comes from a static counter in PrintHelper, so building any
 * framed command advances that counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Melmebex.FiscalRegister.VikiPrint;
using Melmebex.FiscalRegister.VikiPrint.Enums;

class PrintCommand
{
    private const string DefaultPassword = "PIRI";

    private Byte[] buff;
    public Byte[] Payload { get { return buff; } }
    /// <summary>
    /// Reports 0 when no buffer has been assigned, rather than throwing.
    /// </summary>
    public int PayloadLength { get { return (buff == null) ? 0 : buff.Length; } }
    private readonly eCommandType commandNum;
    public eCommandType CommandType { get { return commandNum; } }

    public PrintCommand(eCommandType commandNum, string devicePassword = DefaultPassword, params Byte[] parameters)
    {
        this.commandNum = commandNum;

        // Diagnostic report
        if (commandNum == eCommandType.eFM051CmdGetDiagnosticReport)
        {
            // The diagnostic report is sent as a bare command byte, with no sequence, password,
            // separator or checksum. It returns before NextSequence is called, so it does not
            // advance the counter.
            buff = new Byte[1] { (Byte)commandNum };
            return;
        }

        // здраваме се
        List<Byte> list = new List<byte>();
        {
            // Each framed command takes the next value from the shared counter in PrintHelper.
            list.Add(PrintHelper.NextSequence());
        }

        Byte commandId;
        String commandName;
        {
            commandId = (Byte)commandNum;
            // "X2" produces two uppercase hex digits, so a command value of 0x0A becomes the text
            // "0A", which is then sent as two encoded characters.
            commandName = ((Byte)commandId).ToString("X2");
        }

        // string to bayte array 
        list.AddRange(System.Text.Encoding.GetEncoding(HardwareConstants.EncodingName).GetBytes(commandName));


        Byte[] fiscalMemoryName;
        {
            fiscalMemoryName = System.Text.Encoding.GetEncoding(HardwareConstants.EncodingName).GetBytes(devicePassword);
        }

        {
            list.AddRange(fiscalMemoryName);
        }

        {
            // The separator is added only after a non-empty parameter list. With null or no
            // parameters, the password is followed directly by the end marker.
            if (parameters != null)
            {
                if (parameters.Length != 0)
                {
                    list.AddRange(parameters);
                    list.Add(HardwareConstants.SEPARATOR);

                }
            }
            list.Add(HardwareConstants.EOT);
        }


        // CRC
        Byte[] commandPassword;
        {
            // The checksum covers every byte already in the list, from the sequence byte through
            // the end marker. It must be computed before it is appended.
            commandPassword = ByteConversionExtensions.XorChecksumBytes(list.ToArray());
        }
        list.AddRange(commandPassword);

        // В буфера на комадните
        {
            buff = list.ToArray();
        }

        {
            string commandString = BitConverter.ToString(Payload);
            // This hex dump is only emitted in builds where DEBUG is defined.
            Debug.WriteLine(commandString);
        }

    }

    /// <summary>
    /// Passing a byte array as the second argument cannot match the string parameter, so this
    /// overload is the one chosen. Every subclass below therefore uses HardwareConstants.PASSWORD,
    /// not DefaultPassword.
    /// </summary>
    public PrintCommand(eCommandType commandNum, params Byte[] parameters)
      : this(commandNum, HardwareConstants.PASSWORD, parameters)
    {
    }
}

class CurrentDateCommand : PrintCommand
{
    public CurrentDateCommand()
      : base(eCommandType.eFM051CmdSetDeviceDateTime, BuildPayload())
    {
    }

    private static Byte[] BuildPayload()
    {
        // Reading the clock once keeps the compact and full date fields consistent with each
        // other.
        DateTime now = DateTime.Now;
        List<Byte> list = new List<byte>();
        list.AddRange(ByteConversionExtensions.DateTimeToCompactBytes(now));
        list.Add(HardwareConstants.SEPARATOR);
        list.AddRange(ByteConversionExtensions.DateTimeToBytes(now));
        return list.ToArray();
    }
}

class TextCommand : PrintCommand
{
    /// <summary>
    /// The text is the combination of both strings produced by PrintHelper.EncodeText.
    /// </summary>
    public TextCommand(string password, string devicePassword)
      : base(eCommandType.eFM051CmdCommentCmd, PrintHelper.EncodeText(password, devicePassword))
    {
    }
}

class DualTextCommand : PrintCommand
{
    public DualTextCommand(string password, string devicePassword)
      : base(eCommandType.eFM051CmdChangeMaster, PrintHelper.EncodeText(password, devicePassword))
    {
    }
}

class AmountCommand : PrintCommand
{
    public AmountCommand(decimal amount)
      : base(eCommandType.eFM051CmdCash, BuildPayload(amount))
    {
    }

    private static Byte[] BuildPayload(decimal amount)
    {
        List<Byte> list = new List<byte>();
        // The leading separator leaves the first parameter field empty, so the amount lands in the
        // second field. It is encoded with 2 decimal places.
        list.Add(HardwareConstants.SEPARATOR);
        list.AddRange(ByteConversionExtensions.DecimalToBytes(amount, 2));
        return list.ToArray();
    }
}

class OptionalValueCommand : PrintCommand
{
    public OptionalValueCommand(StatusCode statusCode, int? value = null)
      : base(eCommandType.eCmdGetGeneralAreasStatuses, BuildPayload(statusCode, value))
    {
    }

    private static Byte[] BuildPayload(StatusCode statusCode, int? value = null)
    {
        List<Byte> list = new List<byte>();
        list.AddRange(ByteConversionExtensions.IntToBytes((int)statusCode, true));
        // With no value the payload is the status code alone. With a value it becomes two fields.
        if (value.HasValue)
        {
            list.Add(HardwareConstants.SEPARATOR);
            list.AddRange(ByteConversionExtensions.IntToBytes(value.Value, false));
        }
        return list.ToArray();
    }
}

class UnsignedCommand : PrintCommand
{
    public UnsignedCommand(UInt32 receiptNumber)
      : base(eCommandType.eFM051CmdSerialiseReceiptCmd, ByteConversionExtensions.IntToBytes((int)receiptNumber, false)) { }
}

class IntegerCommand : PrintCommand
{
    public IntegerCommand(int first, int second = 0)
      : base(eCommandType.eFM051CmdReadBonData, BuildPayload(first, second))
    {
    }

    /// <summary>
    /// A second field is always sent; when the caller omits it, it defaults to 0.
    /// </summary>
    private static Byte[] BuildPayload(int first, int second)
    {
        List<Byte> list = new List<byte>();
        list.AddRange(ByteConversionExtensions.IntToBytes(first, false));
        list.Add(HardwareConstants.SEPARATOR);
        list.AddRange(ByteConversionExtensions.IntToBytes(second, false));
        return list.ToArray();
    }
}
