/*
 * Parses a tab-separated status reply into up to seven numeric fields, which the constructor reads
 * in a fixed order. Parsing stops at the first field that is missing or non-numeric. Properties
 * read before that point keep their values, and later ones stay at their defaults. The private
 * TryParse logs each failed number, and ToString prints every property whether it was parsed or
 * not.
 */
using System;
using System.Text;

using Melmebex.FiscalRegister.VikiPrint.Enums;


internal class StatusReport
{
	private static readonly NLog.Logger CurrentClassLogger = NLog.LogManager.GetCurrentClassLogger();

	#region Constructor

	public StatusReport(FiscalMessage Packet)
	{
		this.Packet = Packet;
		this.InitializeFields();
	}

	#endregion//Constructor
	#region Public Properties

	public FiscalMessage Packet { get; private set; }

	public int Sequence { get; set; }
	public eMarkingCodeValidationState ValidationState { get; set; }
	public bool IsValid { get; set; }
	/// <summary>
	/// raw
	/// </summary>
	public int Checksum { get; set; }
	/// <summary>
	/// raw
	/// </summary>
	public int Code { get; set; }
	/// <summary>
	/// raw
	/// </summary>
	public int Level { get; set; }
	public eNotificationStorageFillState FillState { get; set; }

	#endregion//Public Properties

	private void InitializeFields()
	{
		#region Validation

		if (!Packet.IsSuccess) return;
		// Data shorter than the minimum from Constants.ach(106) leaves every field at its default
		// without a log entry.
		if (Packet.Data.Length < Constants.ach(106)) return;

		#endregion//Validation

		var TEXT = Encoding.GetEncoding(ResourceStrings.GetString(36411)).GetString(Packet.Data, 0, Packet.Data.Length);

		var fields = TEXT.Split('\t');
		// Sequence and ValidationState must both be present, so a single field yields nothing.
		if (fields.Length <= 1) return;

		int __Sequence;
		if (!TryParse(fields[0], out __Sequence)) return;
		Sequence = __Sequence;

		int __ValidationState;
		if (!TryParse(fields[1], out __ValidationState)) return;
		ValidationState = (eMarkingCodeValidationState)__ValidationState;

		int __IsValid;
		// Each later field checks the count first. A reply with four fields fills Sequence through
		// Checksum and leaves Code, Level and FillState at zero.
		if (fields.Length <= 2 || !TryParse(fields[2], out __IsValid)) return;
		// Only exactly 1 counts as true. Zero, 2 or any other number gives false.
		IsValid = __IsValid == 1;

		int __Checksum;
		if (fields.Length <= 3 || !TryParse(fields[3], out __Checksum)) return;
		Checksum = __Checksum;

		int __Code;
		if (fields.Length <= 4 || !TryParse(fields[4], out __Code)) return;
		Code = __Code;

		int __Level;
		if (fields.Length <= 5 || !TryParse(fields[5], out __Level)) return;
		Level = __Level;

		int __FillState;
		if (fields.Length <= 6 || !TryParse(fields[6], out __FillState)) return;
		FillState = (eNotificationStorageFillState)__FillState;
	}

	/// <summary>
	/// Wraps Int32.TryParse and logs the offending text so a stopped parse can be traced. On
	/// failure, res is 0.
	/// </summary>
	private bool TryParse(string Value, out int res)
	{
		bool parsed = Int32.TryParse(Value, out res);
		if (!parsed)
		{
			CurrentClassLogger.Warn(ResourceStrings.GetString(35552) + Value + ResourceStrings.GetString(35391));
		}
		return parsed;
	}

	public override string ToString()
	{
		// Every property is printed, including those left at defaults by an early stop, so a zero
		// here may mean the field was never parsed.
		var ss = new string[8];
		ss[0] = string.Format(ResourceStrings.GetString(35438), Packet);
		ss[1] = string.Format(ResourceStrings.GetString(35450), Sequence);
		ss[2] = string.Format(ResourceStrings.GetString(35748), ValidationState);
		ss[3] = string.Format(ResourceStrings.GetString(35825), IsValid);
		ss[4] = string.Format(ResourceStrings.GetString(35625), Checksum);
		ss[5] = string.Format(ResourceStrings.GetString(35709), Code);
		ss[6] = string.Format(ResourceStrings.GetString(34978), Level);
		ss[7] = string.Format(ResourceStrings.GetString(35030), FillState);
		
		return string.Concat(ss);
	}

	
}
