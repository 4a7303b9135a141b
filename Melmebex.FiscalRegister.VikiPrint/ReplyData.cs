/*
 * Parses a reply whose data starts with a numeric code and a tab, then fills a result property
 * chosen by that code. The constructor runs ParseFrame at once, so every property is final after
 * construction. Each failed check simply returns and leaves the remaining properties null. Once a
 * tab is found, Text holds the raw code text and Message holds the bytes after the tab. The switch
 * then reads a number, a date, a mapped message or a context from that tail, and ToString joins
 * whatever was filled.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;


internal class ReplyData
{
	private static readonly NLog.Logger CurrentClassLogger = NLog.LogManager.GetCurrentClassLogger();

	#region Constructor

	public ReplyData(FiscalMessage Packet)
	{
		this.Packet = Packet;
		this.ParseFrame();
	}

	#endregion//Constructor
	#region Public Properties

	public FiscalMessage Packet { get; private set; }
	
	/// <summary>
	/// Код за грешка/предупредувања.
	/// 
	/// RAW податок!
	/// </summary>
	public string Text { get; private set; }
	public string Message { get; private set; }
	public uint? Quantity { get; private set; }
	public DateTime? Timestamp { get; private set; }
	public decimal? Amount { get; private set; }
	public CommandContext Details { get; private set; }

	#endregion//Public Properties

	protected void ParseFrame()
	{
		#region Validation

		if (!Packet.IsSuccess) return;
		// Fewer than three bytes cannot hold a code, a tab and a payload, so this case is logged
		// and nothing is set.
		if (Packet.Data.Length < 3)
		{
			CurrentClassLogger.Warn(ResourceStrings.GetString(36537));
			return;
		}

		#endregion//Validation

		// The first tab byte splits the code from the payload. Without a tab, every property stays
		// null.
		int i = Packet.Data.ToList().IndexOf((byte)'\t');
		if (i == -1) return;

		Text = Encoding.GetEncoding(ResourceStrings.GetString(34493)).GetString(Packet.Data, 0, i);

		int res;
		// A non-numeric code is logged, and Message and all parsed values stay null.
		if (!Int32.TryParse(Text, out res))
		{
			CurrentClassLogger.Warn(string.Concat(ResourceStrings.GetString(33552), Text, ResourceStrings.GetString(33603)));
			return;
		}
		StatusCode eErrorCode = (StatusCode)res;

		// Message starts just after the tab and stops one byte short of the end. With 10 bytes and
		// the tab at index 3, it spans indices 4 to 8, a length of 10 - 5 = 5. Math.Max keeps the
		// length at zero when the tab is the last byte.
		Message = Encoding.GetEncoding(ResourceStrings.GetString(34493)).GetString(Packet.Data, i + 1, Math.Max(0, Packet.Data.Length - (i + 2)));

		switch (eErrorCode)
		{
			#region StatusCode.UINT32

			case StatusCode.UINT32:
			{
				if (Packet.Data.Length < 4) return;

				uint res2;
				// The quantity is read from the raw bytes after the tab through
				// ByteConversionExtensions, not from the Message text.
				if (ByteConversionExtensions.TryReadUInt(Packet.Data, out res2, i + 1))
				{
					Quantity = res2;
					return;
				}
				break;
			}

			#endregion//StatusCode.UINT32
			#region StatusCode.DATETTIME, StatusCode.OPERATIONDATETYPE

			case StatusCode.DATETTIME:
			{
				// The first tab-separated part is a date in a format taken from the resources. An
				// optional second part is a time span added on top, so a 90-minute span moves
				// Timestamp 1.5 hours later.
				var ___j = Message.Split('\t');
				if (___j.Length == 0) return;

				CultureInfo PVE_CultureInfo = new CultureInfo(ResourceStrings.GetString(33618));

				DateTime TempDT;
				if (!DateTime.TryParseExact(___j[0], ResourceStrings.GetString(33611), PVE_CultureInfo, DateTimeStyles.None, out TempDT)) return;
				Timestamp = TempDT;

				if (___j.Length <= 1) return;

				TimeSpan TempTS;
				// If the time span fails to parse, Timestamp keeps the date alone.
				if (!TimeSpan.TryParseExact(___j[1], ResourceStrings.GetString(33641), PVE_CultureInfo, out TempTS)) return;
				var ___fg = Timestamp;

				Timestamp = ((DateTime)___fg).AddMilliseconds(TempTS.TotalMilliseconds);
				break;
			}
			// Uses the same date parse as DATETTIME but ignores any time part.
			case StatusCode.OPERATIONDATETYPE:
			{
				var ___j = Message.Split('\t');
				if (___j.Length == 0) return;

				CultureInfo PVE_CultureInfo = new CultureInfo(ResourceStrings.GetString(33618));

				DateTime TempDT;
				if (!DateTime.TryParseExact(___j[0], ResourceStrings.GetString(33611), PVE_CultureInfo, DateTimeStyles.None, out TempDT)) return;
				Timestamp = TempDT;
				break;
			}

			#endregion//StatusCode.DATETTIME, StatusCode.OPERATIONDATETYPE
			#region StatusCode.UINT32Optional, StatusCode.DECIMALOptional

			case StatusCode.UINT32Optional:
			{
				if (Packet.Data.Length < 4) return;

				uint res2;
				// Unlike UINT32, this case parses the Message text instead of raw bytes.
				if (uint.TryParse(Message, out res2))
				{
					Quantity = res2;
					return;
				}
				break;
			}
			case StatusCode.DECIMALOptional:
			{
				if (Packet.Data.Length < 4) return;

				decimal res2;
				// Amount comes from the raw bytes after the tab.
				if (ByteConversionExtensions.TryReadDecimal(Packet.Data, out res2, i + 1))
				{
					Amount = res2;
					return;
				}
				break;
			}

			#endregion//StatusCode.UINT32Optional, StatusCode.DECIMALOptional
			#region StatusCode.UINT8

			case StatusCode.UINT8:
			{
				if (Packet.Data.Length < 4) return;

				uint res2;
				// Only the single byte right after the tab is read.
				if (!ByteConversionExtensions.TryReadByteAsUInt(Packet.Data[i + 1], out res2)) return;

				// Values 1 to 5 and 8 replace Message with a resource text. Any other value keeps
				// the raw Message.
				switch (res2)
				{
					case 1:
						Message = ResourceStrings.GetString(32926);
						break;
					case 2:
						Message = ResourceStrings.GetString(32936);
						break;
					case 3:
						Message = ResourceStrings.GetString(32964);
						break;
					case 4:
						Message = ResourceStrings.GetString(32979);
						break;
					case 5:
						Message = ResourceStrings.GetString(33011);
						break;
					case 8:
						Message = ResourceStrings.GetString(32787);
						break;
				}
				break;
			}

			#endregion//StatusCode.UINT8
			#region StatusCode.EJCoarse

			case StatusCode.EJCoarse:
			{
				// Details is created before the count check, so with fewer than three parts it is
				// non-null but keeps its initial values.
				Details = new CommandContext();

				var __H = Message.Split('\t');
				if (__H.Length < 3) return;

				uint Value;
				// Only the first two parts are read, and each part that fails to parse leaves its
				// property unchanged.
				if (uint.TryParse(__H[0], out Value))
				{
					Details.Options = (Phase)Value;
				}
				if (uint.TryParse(__H[1], out Value))
				{
					Details.Request = (ValueFlags)Value;
				}
				break;
			}

			#endregion//StatusCode.EJCoarse

			default:
			{
				break;
			}
		}
	}

	public override string ToString()
	{
		// Six fixed slots are concatenated. Empty strings stand in for an absent Message, Quantity
		// or Amount, and string.Concat treats a null Text as empty. Timestamp and Details are not
		// shown.
		var ss = new string[6];
		
		ss[0] = string.Format(ResourceStrings.GetString(33137), Packet);
		ss[1] = ResourceStrings.GetString(33147);
		ss[2] = Text;
		ss[3] = string.IsNullOrEmpty(Message) ? string.Empty : Message;
		ss[4] = Quantity.HasValue ? string.Format(ResourceStrings.GetString(40584), Quantity) : string.Empty;
		ss[5] = Amount.HasValue ? string.Format(ResourceStrings.GetString(40613), Amount) : string.Empty;
		
		return string.Concat(ss);
	}

	
}
