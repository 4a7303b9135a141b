/*
 * Counts print commands without sending them: each Process call logs a message, raises
 * SequenceNumber by one and returns an empty FiscalMessage, while the stream view reports that
 * count as TotalBytes and is never ready.
 */
using System;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using NLog;

class PrintCommandSender:IStreamProcessor, IDisposable {
	private ulong sequenceNumber;

	public PrintCommandSender():base() {
		SequenceNumber = 0;
	}
	public void Dispose() {
	}
	public FiscalMessage Process( PrintCommand commandData, bool logAsTrace = false, bool throwException = false, int retryCount = 10000) {
		ulong localSequenceNumber = 0;

		// logAsTrace picks Trace over Debug for this message.
		Log.Log(logAsTrace ? LogLevel.Trace : LogLevel.Debug, ResourceStrings.GetString(33435));
		localSequenceNumber = SequenceNumber;
		SequenceNumber = localSequenceNumber + 1;
		return FiscalMessage.Create(eCommandType.None, null);
	}
	bool IStreamProcessor.IsReady() => QuickMode();
	/// <summary>
	/// Mirrors SequenceNumber, so three Process calls from construction give 3.
	/// </summary>
	ulong IStreamProcessor.TotalBytes => SequenceNumber;
	public bool QuickMode(){
		return false;
	}
	public bool IsCompleted(){
		return true;
	}
	public bool CanRead(){
		return true;
	}
	public ulong SequenceNumber {
		get{ return sequenceNumber;}
		private set {sequenceNumber = value;}
	}

	protected static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
}
