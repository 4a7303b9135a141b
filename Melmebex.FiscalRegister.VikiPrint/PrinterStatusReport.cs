/*
 * Turns a reply packet into a printer status. The constructor stores the packet and parses it at
 * once, and ToString formats both the packet and the status.
 */
using System;
using System.Text;

using Melmebex.FiscalRegister.VikiPrint.Enums;


internal class PrinterStatusReport
{
	#region Constructor

	public PrinterStatusReport(FiscalMessage Packet)
	{
		this.Packet = Packet;
		this.ParseStatus();
	}

	#endregion//Constructor
	#region Public Properties
	
	public FiscalMessage Packet { get; private set; }
	
	public eVikiPrintPrinterStatus PrinterStatus { get; private set; }

	#endregion//Public Properties

	protected void ParseStatus()
	{
		#region Validation

		if (!Packet.IsSuccess) return;
		// A failed packet, or one under two bytes, leaves PrinterStatus at the enum's zero value.
		if (Packet.Data.Length < 2) return;
			
		#endregion//Validation


		var TEXT = Encoding.GetEncoding(ResourceStrings.GetString(36491)).GetString(Packet.Data, 0, Packet.Data.Length);
		
		var fields = TEXT.Split('\t');
		if (fields.Length == 0) return;

		uint Value;
		// Only the first tab-separated field is read. A non-numeric field leaves the status unset,
		// and any number is cast as is, so values not named in the enum pass through as plain
		// numbers.
		if (!uint.TryParse(fields[0], out Value)) return;
		PrinterStatus = (eVikiPrintPrinterStatus)Value;

	}

	public override string ToString()
	{
		return
			string.Concat
			(
				string.Format(ResourceStrings.GetString(36798), Packet),
				string.Format(ResourceStrings.GetString(36040), PrinterStatus)
			);
	}

	
}
