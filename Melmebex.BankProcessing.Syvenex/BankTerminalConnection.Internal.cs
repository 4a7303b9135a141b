/*
 * Drives a bank card terminal over a serial port by sending text commands and reading replies,
 * each wrapped in a 3-byte frame: a marker byte of 1 followed by the payload length, high byte
 * first. The public operations (payment, refund, report, status, settlement) pick a pair of
 * command codes, which depend on bIsRx and sometimes on the reconciliation type, and pass them to
 * Execute. Execute holds the port for one exchange: it opens it, resets the per-call trace and
 * last response, sends through SendCommand and waits for the reply, then closes the port and
 * flushes the trace. The send and receive helpers record the byte traffic of the call in sbLog,
 * which is written as a single debug entry at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;
using Melmebex.Core.Enums;
using Melmebex.Core.Enums.Devices.BankProcessing;

partial class BankTerminalConnection : IDisposable
{
  /// <summary>
  /// Default reply wait for Execute: 60 * 2 * 1000 = 120000 ms, two minutes. The public operations
  /// pass their own configured timeouts instead.
  /// </summary>
  const int iTimeout_ = 60 * 2 * 1000;
  const int iStep_ = 1000;

  SerialPort port_;
  /// <summary>
  /// Text encoding for every outgoing string and packet prefix, chosen by a config value when the
  /// instance is created.
  /// </summary>
  Encoding _enc = Encoding.GetEncoding(ConfigValues.gx(0));
  /// <summary>
  /// Open sockets keyed by a numeric id; Dispose shuts down and disposes each one.
  /// </summary>
  Dictionary<uint, Socket> dicSockets = new Dictionary<uint, Socket>();
  /// <summary>
  /// Text returned by LastResponse; Execute resets it to empty at the start of every call.
  /// </summary>
  string recieveMessage = string.Empty;
  /// <summary>
  /// Trace of the frames sent and received during one call; Execute clears it at the start and
  /// FlushLog writes it out once at the end.
  /// </summary>
  StringBuilder sbLog = new StringBuilder();
  /// <summary>
  /// Result of the current exchange, exposed as CurrentTransaction; Execute sets it to null before
  /// sending.
  /// </summary>
  BankResponseData responseData;
  readonly StateFile stateFile;
  Dictionary<int, int> dicPrice;
  eReconciliationTypes eRecType;
  /// <summary>
  /// Selects which of two command code sets every operation uses. It also picks the default
  /// reconciliation type and which of the two tables below GetReportCodes reads.
  /// </summary>
  bool bIsRx = true;
  /// <summary>
  /// Code pairs GetReportCodes uses in Rx mode for report types other than X and Z. Only VISA,
  /// MCARD and MIR have entries, so any other reconciliation type makes the lookup throw
  /// KeyNotFoundException.
  /// </summary>
  Dictionary<eReconciliationTypes, Tuple<byte, byte>> dicServiceType = new Dictionary<eReconciliationTypes, Tuple<byte, byte>>
  {
    { eReconciliationTypes.VISA, new Tuple<byte, byte>(2, 1) },
    { eReconciliationTypes.MCARD, new Tuple<byte, byte>(2, (byte)ConfigValues.gx(4)) },
    { eReconciliationTypes.MIR, new Tuple<byte, byte>(2, (byte)ConfigValues.gx(5)) },
  };
  /// <summary>
  /// Same lookup for the non-Rx mode; the first code is 0 in every entry.
  /// </summary>
  Dictionary<eReconciliationTypes, Tuple<byte, byte>> dicReportType = new Dictionary<eReconciliationTypes, Tuple<byte, byte>>
  {
    { eReconciliationTypes.VISA, new Tuple<byte, byte>(0, (byte)ConfigValues.gx(6)) },
    { eReconciliationTypes.MCARD, new Tuple<byte, byte>(0, (byte)ConfigValues.gx(7)) },
    { eReconciliationTypes.MIR, new Tuple<byte, byte>(0, (byte)ConfigValues.gx(8)) },
  };

  /// <summary>
  /// Sets up the port without opening it, because Execute opens and closes it for each exchange.
  /// The state file path is the certificate path with its extension changed to .state, so a
  /// certificate at keys\term.pem gives keys\term.state.
  /// </summary>
  public BankTerminalConnection(eCOMPort port, eBaudValues baud, string sCertificate, Dictionary<int, int> dicPrice, bool bIsRx, eReconciliationTypes? eRecType = null)
  {
    this.bIsRx = bIsRx;
    // Without an explicit type, Rx mode defaults to VISA and the other mode to MCARD.
    this.eRecType = eRecType ?? (bIsRx ? eReconciliationTypes.VISA : eReconciliationTypes.MCARD);
    this.dicPrice = dicPrice ?? new Dictionary<int, int>();
    Log.Debug(string.Format(ResourceStore.LookupString(21594), port, baud, bIsRx, eRecType));
    stateFile = new StateFile(Path.ChangeExtension(sCertificate, ".state"));
    // A baud value of zero or below falls back to a configured rate. Framing is fixed at 8 data
    // bits, no parity and one stop bit.
    port_ = new SerialPort(port.ToString(), (int)baud <= 0 ? ConfigValues.gx(11) : (int)baud, Parity.None, 8, StopBits.One);
    port_.ReadTimeout = port_.WriteTimeout = ConfigValues.gx(13);
  }

  /// <summary>
  /// Releases the port and every socket. A socket that fails to shut down is logged and skipped so
  /// the rest are still released, and any other failure is logged instead of thrown.
  /// </summary>
  public void Dispose()
  {
    try
    {
      if (port_ != null)
      {
        port_.Close();
        port_.Dispose();
      }
      foreach (var socket in dicSockets.Values)
      {
        try
        {
          socket.Shutdown(SocketShutdown.Both);
          socket.Dispose();
        }
        catch (Exception exc) { Log.Warn(exc, string.Format(ResourceStore.LookupString(21914), socket.RemoteEndPoint)); }
      }
    }
    catch (Exception e) { Log.Warn(e, ResourceStore.LookupString(21080)); }
  }

  /// <summary>
  /// Formats each byte with a resource pattern and puts a separator between bytes, with none before
  /// the first. Null or empty input adds nothing.
  /// </summary>
  void AppendBytesToLog(byte[] debugMsg)
  {
    if (debugMsg == null || debugMsg.Length < 1)
      return;

    var sbTmpLog = new StringBuilder();
    for (int i = 0; i < debugMsg.Length; i++)
    {
      byte bFrame = debugMsg[i];
      if (sbTmpLog.Length > 0)
        sbTmpLog.Append((char)ConfigValues.gx(14));
      sbTmpLog.AppendFormat(ResourceStore.LookupString(21143), bFrame);
    }
    sbLog.Append(sbTmpLog.ToString());
  }

  /// <summary>
  /// Writes the collected trace as one debug entry. It does not clear sbLog; Execute does that at
  /// the start of the next call.
  /// </summary>
  void FlushLog()
  {
    if (sbLog.Length < 1)
      return;
    Log.Debug(sbLog.ToString());
  }

  /// <summary>
  /// Builds the request as text: the two codes, then the API number when it is above zero, then
  /// amount, journal text and merchant text. A separator follows each of the first three parts even
  /// when that part is empty, so every field keeps a fixed position. A zero amount leaves its field
  /// empty. Returns false and logs if encoding or writing fails.
  /// </summary>
  bool SendCommand(byte nRC, byte nLC, ushort usAPI, decimal amount, string jour = null, string mrchNameAddr = null)
  {
    byte[] baRequest = null, baHeader = null;
    var sbRequest = new StringBuilder();

    sbRequest.AppendFormat(ResourceStore.LookupString(21290), nRC, nLC);
    if (usAPI > 0)
      sbRequest.AppendFormat(ResourceStore.LookupString(21331), usAPI);
    sbRequest.Append((char)ConfigValues.gx(15));

    if (amount != 0.0m)
      sbRequest.Append(amount.ToString(ResourceStore.LookupString(21343), CultureInfo.InvariantCulture));
    sbRequest.Append((char)ConfigValues.gx(15));

    if (!string.IsNullOrWhiteSpace(jour))
      sbRequest.Append(jour);
    sbRequest.Append((char)ConfigValues.gx(15));

    if (!string.IsNullOrWhiteSpace(mrchNameAddr))
      sbRequest.Append(mrchNameAddr);

    try
    {
      string strToSend = sbRequest.ToString();

      Log.Debug(string.Concat(ResourceStore.LookupString(21362),
        strToSend.Replace(ResourceStore.LookupString(21369), ResourceStore.LookupString(21371)),
        ResourceStore.LookupString(21349)));
      sbLog.AppendFormat(ResourceStore.LookupString(21351), Environment.TickCount,
        strToSend.Replace(ResourceStore.LookupString(21369), ResourceStore.LookupString(21371)));

      baRequest = _enc.GetBytes(strToSend);

      // Frame header: marker byte 1, then the payload length high byte first. A 300-byte request
      // gives 01 01 2C. Only the low 16 bits of the length fit.
      baHeader = new byte[3];
      baHeader[0] = 1;
      baHeader[1] = (byte)((baRequest.Length >> 8) & 0xff);
      baHeader[2] = (byte)(baRequest.Length & 0xff);

      // Header and payload are written back to back, so the terminal reads the length before the
      // data.
      port_.Write(baHeader, 0, baHeader.Length);
      port_.Write(baRequest, 0, baRequest.Length);

      sbLog.AppendFormat(ResourceStore.LookupString(21316), Environment.TickCount);
      AppendBytesToLog(baHeader);
      sbLog.Append((char)ConfigValues.gx(14));
      AppendBytesToLog(baRequest);
      sbLog.Append(ResourceStore.LookupString(21366));

      return true;
    }
    catch (Exception exc)
    {
      Log.Debug(string.Concat(ResourceStore.LookupString(21405), exc.ToString()));
    }

    return false;
  }

  /// <summary>
  /// Sends free text in the same frame format as SendCommand. When no usable request text is given,
  /// one of two stored texts is sent, chosen by bIsCodePadReq.
  /// </summary>
  bool SendText(bool bIsCodePadReq, string request = null)
  {
    byte[] baRequest = null, baHeader = null;

    try
    {
      string strToSend = string.IsNullOrWhiteSpace(request) ?
        (bIsCodePadReq ? ResourceStore.LookupString(20814) : ResourceStore.LookupString(20803))
        : request;

      sbLog.AppendFormat(ResourceStore.LookupString(22968), Environment.TickCount,
        strToSend.Replace(ResourceStore.LookupString(18723), ResourceStore.LookupString(18733)));

      baRequest = _enc.GetBytes(strToSend);

      baHeader = new byte[3];
      baHeader[0] = 1;
      baHeader[1] = (byte)((baRequest.Length >> 8) & 0xff);
      baHeader[2] = (byte)(baRequest.Length & 0xff);

      port_.Write(baHeader, 0, baHeader.Length);
      port_.Write(baRequest, 0, baRequest.Length);

      sbLog.AppendFormat(ResourceStore.LookupString(23540), Environment.TickCount);
      AppendBytesToLog(baHeader);
      sbLog.Append((char)ConfigValues.gx(14));
      AppendBytesToLog(baRequest);
      sbLog.Append(ResourceStore.LookupString(23456));

      return true;
    }
    catch (Exception exc)
    {
      Log.Debug(string.Concat(ResourceStore.LookupString(18735), exc.ToString()));
    }

    return false;
  }

  /// <summary>
  /// Forwards raw data tagged with a client id. The packet is the id as decimal text plus a
  /// resource suffix, followed by the data, and the whole packet is framed as usual. For example,
  /// id 7 with a 5-byte buffer sends the prefix bytes followed by those 5 bytes.
  /// </summary>
  bool SendPacket(uint clientId, byte[] data, int length)
  {
    byte[] baPrefix = null, baPacket = null;

    try
    {
      string sPrefix = string.Concat(clientId.ToString(), ResourceStore.LookupString(18760));

      Log.Debug(ResourceStore.LookupString(18762), length, clientId);

      baPrefix = _enc.GetBytes(sPrefix);

      // A length larger than the buffer is cut to the buffer size so that Array.Copy stays in
      // range.
      if (data != null && length > data.Length)
        length = data.Length;
      int totalLength = baPrefix.Length + length;

      baPacket = new byte[totalLength];
      Array.Copy(baPrefix, 0, baPacket, 0, baPrefix.Length);
      if (data != null && length > 0)
        Array.Copy(data, 0, baPacket, baPrefix.Length, length);

      var baHeader = new byte[3];
      baHeader[0] = 1;
      baHeader[1] = (byte)((baPacket.Length >> 8) & 0xff);
      baHeader[2] = (byte)(baPacket.Length & 0xff);

      port_.Write(baHeader, 0, baHeader.Length);
      port_.Write(baPacket, 0, baPacket.Length);

      sbLog.AppendFormat(ResourceStore.LookupString(18829), Environment.TickCount);
      AppendBytesToLog(baHeader);
      sbLog.Append((char)ConfigValues.gx(14));
      AppendBytesToLog(baPacket);
      sbLog.Append(ResourceStore.LookupString(18823));

      return true;
    }
    catch (Exception exc)
    {
      Log.Debug(string.Concat(ResourceStore.LookupString(18879), exc.ToString()));
    }
    return false;
  }

  /// <summary>
  /// Reads one framed reply. It polls in configured steps until the 3-byte header has arrived or
  /// waitTime runs out, checks the marker byte, then gives the payload a fresh waitTime budget.
  /// Returns null on a timeout, a bad marker or any exception.
  /// </summary>
  byte[] Receive(int waitTime)
  {
    byte[] result = null;
    try
    {
      int TTime = waitTime;
      while (port_.BytesToRead < 3 && TTime > 0)
      {
        Thread.Sleep(ConfigValues.gx(17));
        TTime -= ConfigValues.gx(17);
      }

      if (port_.BytesToRead < 1)
      {
        Log.Debug(ResourceStore.LookupString(18904));
        return null;
      }

      byte[] baHeader = new byte[3];
      port_.Read(baHeader, 0, baHeader.Length);

      if (baHeader[0] != 1)
      {
        Log.Debug(ResourceStore.LookupString(18888));
        return null;
      }

      // The length is big-endian: a header of 01 01 2C gives 1 * 256 + 44 = 300 bytes.
      int iDataLength = baHeader[1] * 256 + baHeader[2];

      TTime = waitTime;
      while (port_.BytesToRead < iDataLength && TTime > 0)
      {
        Thread.Sleep(ConfigValues.gx(17));
        TTime -= ConfigValues.gx(17);
      }

      if (port_.BytesToRead < 1)
      {
        Log.Debug(ResourceStore.LookupString(18904));
        return null;
      }

      // When fewer bytes than declared have arrived, only the bytes present are read and returned,
      // so callers can get a short payload.
      if (port_.BytesToRead < iDataLength)
      {
        Log.Debug(ResourceStore.LookupString(30252), port_.BytesToRead, iDataLength);
        iDataLength = port_.BytesToRead;
      }

      byte[] baData = new byte[iDataLength];
      port_.Read(baData, 0, baData.Length);

      sbLog.AppendFormat(ResourceStore.LookupString(30324), Environment.TickCount);
      AppendBytesToLog(baHeader);
      if (baData.Length != 0)
      {
        sbLog.Append((char)ConfigValues.gx(14));
        AppendBytesToLog(baData);
      }
      sbLog.Append(ResourceStore.LookupString(30310));

      result = baData;
    }
    catch (Exception exc)
    {
      Log.Debug(string.Concat(ResourceStore.LookupString(30371), exc.ToString()));
      result = null;
    }
    return result;
  }

  /// <summary>
  /// Splits a slice of the buffer into records with RecordReader and adds each record to the block
  /// until the consumed size reaches count. An invalid range gives null. A read error is logged,
  /// and the records parsed up to that point are still returned.
  /// </summary>
  ResponseBlock ParseResponse(byte[] buffer, int offset, int count)
  {
    if (buffer == null)
      return null;
    if (offset < 0 || offset >= buffer.Length)
      return null;
    if (count < 1 || offset + count > buffer.Length)
      return null;

    var result = new ResponseBlock();
    using (var ms = new MemoryStream(buffer, offset, count))
    {
      var reader = new RecordReader(ms);
      int len = 0;
      try
      {
        while (len < count)
        {
          Record element;
          int size = reader.ReadRecord(out element);
          result.gm.Add(element);
          len += size;
        }
      }
      catch (Exception exc)
      {
        Log.Debug(ResourceStore.LookupString(28750), exc.Message, exc.ToString(), len, count);
      }
    }

    Log.Debug(ResourceStore.LookupString(28803) + result.ToString());
    return result;
  }

  /// <summary>
  /// Runs one exchange per call. The port is opened at the start and closed in finally, so calls on
  /// one instance must not overlap. Exceptions still propagate after the cleanup. A failed send
  /// returns a configured error code without waiting for a reply.
  /// </summary>
  DeviceError Execute(byte nRC, byte nLC, ushort usAPI, decimal amount, string jour = null, string mrchNameAddr = null, int timeout = iTimeout_)
  {
    try
    {
      responseData = null;
      // Open sits inside try, so if opening fails the finally block still closes the port, flushes
      // the trace and pauses.
      port_.Open();
      sbLog.Clear();
      recieveMessage = string.Empty;

      DeviceError result = !SendCommand(nRC, nLC, usAPI, amount, null, null)
        ? new DeviceError(ConfigValues.gx(53))
        : WaitResponse(timeout, jour, mrchNameAddr);

      if (responseData != null)
      {
        // A missing transaction date, or one whose year is below a configured minimum, is replaced
        // with the local current time.
        if (!responseData.TransactionDate.HasValue || responseData.TransactionDate.Value.Year < ConfigValues.gx(54))
          responseData.TransactionDate = new DateTime?(DateTime.Now);
      }
      return result;
    }
    finally
    {
      // The port is closed before the trace is written. The pause that follows spaces out
      // consecutive exchanges with the terminal.
      port_.Close();
      FlushLog();
      Thread.Sleep(ConfigValues.gx(55));
    }
  }

  /// <summary>
  /// X and Z reports have a fixed code pair for each mode. Every other report type takes its pair
  /// from dicServiceType in Rx mode or from dicReportType otherwise, keyed by the reconciliation
  /// type set in the constructor.
  /// </summary>
  Tuple<byte, byte> GetReportCodes(eAcquiringReportType reportType)
  {
    switch (reportType)
    {
      case eAcquiringReportType.ltX:
        {
          if (bIsRx)
          {
            return new Tuple<byte, byte>(2, (byte)ConfigValues.gx(17));
          }

          return new Tuple<byte, byte>(0, (byte)ConfigValues.gx(56));
        }
      case eAcquiringReportType.ltZ:
        {
          if (bIsRx)
          {
            return new Tuple<byte, byte>(2, 0);
          }

          return new Tuple<byte, byte>(0, (byte)ConfigValues.gx(57));
        }
    }

    if (bIsRx)
    {
      return dicServiceType[eRecType];
    }

    return dicReportType[eRecType];
  }

  /// <summary>
  /// Increments the state file counter before sending, so the counter advances even when the
  /// exchange fails. A refund uses the same codes in both modes, while a sale uses codes chosen by
  /// bIsRx.
  /// </summary>
  public DeviceError SendPosPay(decimal amount, ePosPayType payType)
  {
    stateFile.FirstValue++;

    if (payType == ePosPayType.Refund)
    {
      return Execute(1, (byte)ConfigValues.gx(58), (ushort)ConfigValues.gx(59), amount, null, null, ConfigValues.gx(60));
    }

    if (bIsRx)
    {
      return Execute(1, 1, (ushort)ConfigValues.gx(59), amount, null, null, ConfigValues.gx(60));
    }

    return Execute(0, (byte)ConfigValues.gx(61), (ushort)ConfigValues.gx(59), amount, null, null, ConfigValues.gx(60));
  }

  /// <summary>
  /// Also advances the state file counter before the exchange. The amount is zero and the API
  /// number is 0, so both fields are left out of the request.
  /// </summary>
  public DeviceError RequestReport(eAcquiringReportType reportType)
  {
    stateFile.FirstValue++;
    var codes = GetReportCodes(reportType);
    return Execute(codes.Item1, codes.Item2, 0, decimal.Zero, null, null, ConfigValues.gx(60));
  }

  /// <summary>
  /// Does not touch the state file counter and uses a different configured timeout from the payment
  /// calls.
  /// </summary>
  public DeviceError RequestStatus()
  {
    if (bIsRx)
    {
      return Execute(2, (byte)ConfigValues.gx(20), 0, decimal.Zero, null, null, ConfigValues.gx(63));
    }
    return Execute(0, (byte)ConfigValues.gx(62), 0, decimal.Zero, null, null, ConfigValues.gx(63));
  }

  public DeviceError RequestSettlement()
  {
    if (bIsRx)
    {
      return Execute(2, (byte)ConfigValues.gx(64), 0, decimal.Zero, null, null, ConfigValues.gx(63));
    }
    return Execute(0, (byte)ConfigValues.gx(62), 0, decimal.Zero, null, null, ConfigValues.gx(63));
  }

  public DeviceError ExecutePayment(decimal amount, string jour)
  {
    if (bIsRx)
    {
      return Execute(1, (byte)ConfigValues.gx(22), (ushort)ConfigValues.gx(59), amount, jour, null, ConfigValues.gx(60));
    }
    return Execute(0, (byte)ConfigValues.gx(65), (ushort)ConfigValues.gx(59), amount, jour, null, ConfigValues.gx(60));
  }

  /// <summary>
  /// A refund ignores jour and mrchNameAddr, passes empty strings and uses the same codes in both
  /// modes.
  /// </summary>
  public DeviceError ExecuteTypedPayment(decimal amount, string jour = null, string mrchNameAddr = null, ePosPayType payType = ePosPayType.Sale)
  {
    if (payType == ePosPayType.Refund)
    {
      return Execute(1, (byte)ConfigValues.gx(66), (ushort)ConfigValues.gx(59), amount, string.Empty, string.Empty, ConfigValues.gx(60));
    }

    if (bIsRx)
    {
      return Execute(1, (byte)ConfigValues.gx(47), (ushort)ConfigValues.gx(59), amount, jour, mrchNameAddr, ConfigValues.gx(60));
    }
    return Execute(0, (byte)ConfigValues.gx(27), (ushort)ConfigValues.gx(59), amount, jour, mrchNameAddr, ConfigValues.gx(60));
  }

  public string LastResponse
  {
    get { return recieveMessage; }
  }

  public BankResponseData CurrentTransaction
  {
    get { return responseData; }
  }

  public event MessageHandler MessageReceived;

  /// <summary>
  /// Raises MessageReceived, turning null or whitespace text into an empty string. The handler is
  /// copied to a local first, so an unsubscribe between the null check and the call cannot leave a
  /// null delegate.
  /// </summary>
  private void OnMessageReceived(LogEntry entry, string sText)
  {
    if (string.IsNullOrWhiteSpace(sText))
      sText = string.Empty;

    MessageHandler handler = MessageReceived;
    if (handler == null)
      return;
    handler(entry, sText);
  }

  /// <summary>
  /// Logger named after this class and shared by all instances.
  /// </summary>
  private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
}
