/*
 * Sends a print command's payload to a fiscal printer over a byte stream and reads back its reply
 * as a FiscalMessage, leaving the transport itself to subclasses through ReadBytes and WriteBytes.
 * Process logs the exchange and counts failed replies. SendCommand holds a lock while it discards
 * pending input, writes and reads. ReadAnswer collects reply bytes until input pauses or a time
 * limit passes. The static Logger is shared by all instances and is set by a derived constructor,
 * so it must be assigned before Process runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using NLog;
using Melmebex.FiscalRegister.VikiPrint.Enums;

internal abstract class SerialPortBase : IStreamProcessor, IDisposable
{
    protected static Logger Logger;
    protected int BaseTimeout;

    private readonly object locker = new object();

    protected const int DefaultTimeout = 10000;
    protected const int DefaultBufferSize = 200;

    protected static readonly int MaxFrameSize = Constants.ach(128);
    protected static readonly int PollDelayMs = 5;

    /// <summary>
    /// Incremented once for each Process call whose reply has a non-zero ErrorCode; the interface's
    /// TotalBytes returns this counter.
    /// </summary>
    public ulong ErrorCount { get; private set; }

    protected SerialPortBase(int timeOut = DefaultBufferSize)
    {
        BaseTimeout = timeOut;
        ErrorCount = (ulong) 0;
    }

    protected abstract byte[] ReadBytes(int timeout = 0, int step = DefaultBufferSize, bool verbose = false);
    protected abstract bool WriteBytes(byte[] buffer, bool verbose = false);
    public abstract bool IsCompleted();
    public abstract bool CanRead();
    protected abstract bool IsConnected();
    public abstract void Dispose();
    public abstract bool IsPortAvailable();
    bool IStreamProcessor.IsReady() => IsPortAvailable();
    ulong IStreamProcessor.TotalBytes => ErrorCount;

    /// <summary>
    /// komunikuje s fiskálním tiskovým strojem
    /// </summary>
    public FiscalMessage Process(PrintCommand command, bool verbose = false, bool noResponse = false, int maxTolerance = DefaultTimeout)
    {
        // The payload is logged twice, as text decoded with code page 852 and as hyphenated hex.
        Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, string.Format("\t SROCK: {0}  {1}{2}  RECEIVE_TIMEOUT: {3}  {4}", command.CommandType, command.PayloadLength, noResponse ? " ShortFilter" : "", Encoding.GetEncoding("IBM852").GetString(command.Payload), BitConverter.ToString(command.Payload)));
        var result = SendCommand(command, maxTolerance, verbose, noResponse);
        ErrorCount += (ulong) (result.ErrorCode != 0 ? 1 : 0);
        Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, string.Format("\t LROOK: {0} #({1})", command.CommandType, result));
        return result;
    }

    private FiscalMessage SendCommand(PrintCommand command, int maxTolerance, bool verbose = false, bool noResponse = false)
    {
        var result = FiscalMessage.Create(default(eCommandType), null);

        lock (locker)
        {
            // Reading every pending byte before writing drops leftovers of earlier exchanges, so
            // they are not mistaken for this command's reply.
            Logger.Trace("->" + FormatBytes(ReadBytes(0, 127)));
            if (!WriteBytes(command.Payload, verbose))
            {
                Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, "Error during sending data");
                // A failed write returns a message with the default command type and no data.
                return result;
            }
            if (noResponse)
                return FiscalMessage.Create(command.CommandType, null);
            result = ReadAnswer(command.CommandType, maxTolerance, verbose);
            Logger.Trace("->" + FormatBytes(result.Data));
        }

        return result;

    }

    private FiscalMessage ReadAnswer(eCommandType type, int maxTolerance, bool verbose = false)
    {
        byte[] buffer = {};

        var stringBuilder = new List<byte>();

        // A simple answer is a single byte read within 127 ms; if none arrives, the message
        // carries null data.
        if (type == eCommandType.ANSWER_SIMPLE)
        {
            buffer = ReadBytes(1, 127);
            if (buffer.Length == 1)
                return FiscalMessage.Create(type, buffer.ToArray());
            Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, string.Format("Couldn't wait for answer - reseting counter {0}!", type));
            return FiscalMessage.Create(type, null);
        }

        var s = Stopwatch.StartNew();

        // For other answers, each pass first waits for a single byte and then needs more bytes
        // within 127 ms. If that second read is empty, the byte already collected is kept and the
        // loop waits again, until maxTolerance milliseconds have passed.
        while (s.ElapsedMilliseconds < maxTolerance)
        {
            buffer = ReadBytes(1, Constants.ach(116));
            if (buffer.Length == 0)
                continue;

            stringBuilder.AddRange(buffer);
            buffer = ReadBytes(0, 127);
            if (buffer.Length == 0)
                continue;

            Console.WriteLine(string.Format("ReadBytes({0}, {1} ms", type, s.ElapsedMilliseconds));
            stringBuilder.AddRange(buffer);
            // Remaining input is drained in reads of at most PollDelayMs bytes, each waiting up to
            // 127 ms, so the reply ends at the first 127 ms gap.
            while ((buffer = ReadBytes(PollDelayMs, 127)).Length > 0)
                stringBuilder.AddRange(buffer);
            return FiscalMessage.Create(type, stringBuilder.ToArray());
        }
        Logger.Log(verbose ? LogLevel.Trace : LogLevel.Debug, "No response received: TIMEOUT");
        return FiscalMessage.Create(type, null);
    }

    protected string FormatBytes(IEnumerable<byte> array)
    {
        if (array == null)
            return "<<Input is NULL>>";
        // Example: the bytes 0x0A and 0x1B format as "0A-1B".
        var byteArray = array as byte[] ?? array.ToArray();
        if (!byteArray.Any())
            return "<<Input is empty>>";
        return BitConverter.ToString(byteArray.ToArray());

    }

}
