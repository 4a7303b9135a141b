/*
 * Turns a successful fiscal register reply into typed totals as soon as a parser is constructed.
 * The reply bytes are read as code page 1251 text. The bytes before the first 0xFF form a numeric
 * command code, and splitting the whole text on the 0xFF character gives positional fields, where
 * field 0 is the code itself. The code decides which one of Receipt, Daily, Sale or Status is
 * created and filled; the other three stay null, and all four stay null on an early return or an
 * unknown code. Each field is parsed on its own, so a missing or malformed field leaves only its
 * member at 0.
 */
using System;
using System.Linq;
using System.Text;
#region Usings
using NLog;
#endregion Usings


internal class ResponseParser
{
	#region Static Private Fields
	/// <summary>
	/// A single logger for the class, used only for the warning about an unparsable command code.
	/// </summary>
	private static readonly Logger log = LogManager.GetCurrentClassLogger();
	#endregion Static Private Fields
	
	#region Private Fields
	private FiscalMessage response;
	private String commandCode;
	private ReceiptTotals receipt;
	private DailyTotals daily;
	private Melmebex.Core.Models.Devices.FiscalRegister.SellTotal sale;
	private ShiftStatus status;
	#endregion Private Fields
	
	#region Constructors

	/// <summary>
	/// Parsing runs inside the constructor, so every result property is final once construction
	/// returns, and the private setters keep it that way.
	/// </summary>
	public ResponseParser(FiscalMessage message)
	{
		this.Response = message;
		this.ParseResponse();
	}
	#endregion Constructors
	
	#region Properties
	public FiscalMessage Response
	{
		get
		{
			return this.response;
		}
		
		private set
		{
			this.response = value;
		}
	}
	
	/// <summary>
	/// The raw text before the first 0xFF byte. It stays null when the reply fails the success,
	/// length or separator checks.
	/// </summary>
	public String CommandCode
	{
		get
		{
			return this.commandCode;
		}
		
		private set
		{
			this.commandCode = value;
		}
	}
	
	public ReceiptTotals Receipt
	{
		get
		{
			return this.receipt;
		}
		
		private set
		{
			this.receipt = value;
		}
	}
	
	/// <summary>
	/// The same object is created for codes 5, 7, 21 and 22, and DailyTotals does not record which
	/// code produced it; callers can tell them apart through CommandCode.
	/// </summary>
	public DailyTotals Daily
	{
		get
		{
			return this.daily;
		}
		
		private set
		{
			this.daily = value;
		}
	}
	
	public Melmebex.Core.Models.Devices.FiscalRegister.SellTotal Sale
	{
		get
		{
			return this.sale;
		}
		
		private set
		{
			this.sale = value;
		}
	}
	
	public ShiftStatus Status
	{
		get
		{
			return this.status;
		}
		
		private set
		{
			this.status = value;
		}
	}
	#endregion Properties
	
	#region Protected Methods
	/// <summary>
	/// Each early return leaves the result properties null rather than throwing, so callers must
	/// null-check the property that matches the command they sent.
	/// </summary>
	protected void ParseResponse()
	{
		if (!this.Response.IsSuccess)
		{
			return;
		}

		// Replies shorter than 106 bytes are dropped before any decoding. Longer replies can still
		// have fewer fields than the highest index read below, which is why each field has its own
		// length check.
		if (this.Response.Data.Length < 106)
		{
			return;
		}

		// Searches the raw bytes, not the text. Code page 1251 is single-byte, so this byte index
		// is also the character index of the first separator in the decoded string.
		var statusBytesStartIndex = this.Response.Data.ToList().IndexOf(0xFF);
		if (statusBytesStartIndex == -1)
		{
			return;
		}

		// Decodes every byte, separators included, so the Split below can cut on the character
		// that 0xFF maps to.
		var allString = Encoding.GetEncoding(1251).GetString(this.Response.Data, 0, this.Response.Data.Length);

		this.CommandCode = Encoding.GetEncoding(1251).GetString(this.Response.Data, 0, statusBytesStartIndex);

		int fiscalOperationCode;
		// Int32.TryParse uses NumberStyles.Integer and the current culture, so a padded " 17 "
		// still parses. A value like "17A" is logged and ends the parse with only CommandCode set.
		if (!Int32.TryParse(this.CommandCode, out fiscalOperationCode))
		{
			log.Warn("FiscalOperationCode не удалось привести к целочисленному типу! Значение: \"" + this.CommandCode + "\".");
			return;
		}


		// Split keeps empty entries, so two adjacent separators give an empty field and the field
		// numbers stay aligned with positions in the reply. A 0xFF byte inside a field value would
		// also split that field.
		var splitted = allString.Split(Encoding.GetEncoding(1251).GetChars(new byte[] { 0xFF })[0]);
		if (splitted.Length <= 1)
		{
			return;
		}

		switch (fiscalOperationCode)
		{
			// Code 17: each ReceiptTotals member comes from a fixed field index with its own
			// guard. A reply with 10 fields fills only the members read from fields 3, 5, 7 and 9
			// and leaves the rest at 0.
			case 17:
			{
				this.Receipt = new ReceiptTotals();

				int documentNumber;
				if (splitted.Length > 9)
				{
					if (Int32.TryParse(splitted[9], out documentNumber))
					{
						this.Receipt.TransactionCount = documentNumber;
					}
				}

				decimal fiscalSign;
				if (splitted.Length > 7)
				{
					// AllowDecimalPoint with the invariant culture accepts "1500.50" as 1500.50.
					// It rejects "1500,50", "-12.00", " 5" and group separators, and each
					// rejection leaves the member at 0.
					if (Decimal.TryParse(splitted[7], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out fiscalSign))
					{
						this.Receipt.TransactionTotal = fiscalSign;
					}
				}

				int documentNumberBeforeReset;
				if (splitted.Length > 3)
				{
					if (Int32.TryParse(splitted[3], out documentNumberBeforeReset))
					{
						this.Receipt.VoidCount = documentNumberBeforeReset;
					}
				}

				decimal fiscalSignBeforeReset;
				if (splitted.Length > 5)
				{
					if (Decimal.TryParse(splitted[5], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out fiscalSignBeforeReset))
					{
						this.Receipt.VoidTotal = fiscalSignBeforeReset;
					}
				}

				int documentNumberSinceReset;
				if (splitted.Length > 21)
				{
					if (Int32.TryParse(splitted[21], out documentNumberSinceReset))
					{
						this.Receipt.RefundCount = documentNumberSinceReset;
					}
				}

				decimal fiscalSignSinceReset;
				if (splitted.Length > 19)
				{
					if (Decimal.TryParse(splitted[19], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out fiscalSignSinceReset))
					{
						this.Receipt.RefundTotal = fiscalSignSinceReset;
					}
				}

				int totalDocumentNumberBeforeReset;
				// Each guard checks that Length is greater than the index it reads. A reply with
				// 100 fields therefore fills this member but skips fields 106 and 107.
				if (splitted.Length > 74)
				{
					if (Int32.TryParse(splitted[74], out totalDocumentNumberBeforeReset))
					{
						this.Receipt.CorrectionCount = totalDocumentNumberBeforeReset;
					}
				}

				decimal totalFiscalSignBeforeReset;
				if (splitted.Length > 107)
				{
					if (Decimal.TryParse(splitted[107], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out totalFiscalSignBeforeReset))
					{
						this.Receipt.CorrectionTotal = totalFiscalSignBeforeReset;
					}
				}

				int totalDocumentNumberSinceReset;
				if (splitted.Length > 17)
				{
					if (Int32.TryParse(splitted[17], out totalDocumentNumberSinceReset))
					{
						this.Receipt.DiscountCount = totalDocumentNumberSinceReset;
					}
				}

				decimal totalFiscalSignSinceReset;
				if (splitted.Length > 106)
				{
					if (Decimal.TryParse(splitted[106], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out totalFiscalSignSinceReset))
					{
						this.Receipt.GrandTotal = totalFiscalSignSinceReset;
					}
				}
			}
			break;


			// Code 5 reads the same five fields into DailyTotals as codes 7, 21 and 22 below. The
			// two blocks differ only in local names, so they stay in step only if they are edited
			// together.
			case 5:
			{
				this.Daily = new DailyTotals();

				decimal fiscalAmount;
				// Field 1 needs no length guard: a separator was found, so Split returned at least
				// two fields.
				if (Decimal.TryParse(splitted[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out fiscalAmount))
				{
					this.Daily.CashTotal = fiscalAmount;
				}

				decimal fiscalCreditAmount;
				if (splitted.Length > 9)
				{
					if (Decimal.TryParse(splitted[9], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out fiscalCreditAmount))
					{
						this.Daily.CardTotal = fiscalCreditAmount;
					}
				}

				decimal reportAmount;
				if (splitted.Length > 51)
				{
					if (Decimal.TryParse(splitted[51], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out reportAmount))
					{
						this.Daily.PrepaidTotal = reportAmount;
					}
				}

				decimal reportCreditAmount;
				// The bound >= 14 is the same as > 13, which is what field 13 needs.
				if (splitted.Length >= 14)
				{
					if (Decimal.TryParse(splitted[13], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out reportCreditAmount))
					{
						this.Daily.CreditTotal = reportCreditAmount;
					}
				}

				decimal totalFiscalAmount;
				if (splitted.Length >= 15)
				{
					if (Decimal.TryParse(splitted[14], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out totalFiscalAmount))
					{
						this.Daily.OtherTotal = totalFiscalAmount;
					}
				}
			}
			break;


			case 7:
			case 21:
			case 22:
			{
				this.Daily = new DailyTotals();

				decimal fiscalAmount;
				if (Decimal.TryParse(splitted[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out fiscalAmount))
				{
					this.Daily.CashTotal = fiscalAmount;
				}

				decimal fiscalCreditAmount;
				if (splitted.Length > 9)
				{
					if (Decimal.TryParse(splitted[9], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out fiscalCreditAmount))
					{
						this.Daily.CardTotal = fiscalCreditAmount;
					}
				}

				decimal fiscalReturnAmount;
				if (splitted.Length > 51)
				{
					if (Decimal.TryParse(splitted[51], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out fiscalReturnAmount))
					{
						this.Daily.PrepaidTotal = fiscalReturnAmount;
					}
				}

				decimal nonFiscalCreditAmount;
				if (splitted.Length >= 14)
				{
					if (Decimal.TryParse(splitted[13], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out nonFiscalCreditAmount))
					{
						this.Daily.CreditTotal = nonFiscalCreditAmount;
					}
				}

				decimal totalAmount;
				if (splitted.Length >= 15)
				{
					if (Decimal.TryParse(splitted[14], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out totalAmount))
					{
						this.Daily.OtherTotal = totalAmount;
					}
				}
			}
			break;


			// Code 23: Count comes from field 1 and the five amounts from fields 9, 7, 3, 5 and
			// 21. Sum adds only the amounts that parsed: "100.00" at field 9 and "50.00" at field
			// 7, with the others unparsable, gives a Sum of 150.00.
			case 23:
			{
				this.Sale = new Melmebex.Core.Models.Devices.FiscalRegister.SellTotal();

				var total = 0m;

				int operationCount;
				if (Int32.TryParse(splitted[1], out operationCount))
				{
					this.Sale.Count = operationCount;
				}

				decimal cashAmount;
				if (splitted.Length > 9)
				{
					if (Decimal.TryParse(splitted[9], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out cashAmount))
					{
						this.Sale.CashAmount = cashAmount;
						total += cashAmount;
					}
				}

				decimal cardAmount;
				if (splitted.Length > 7)
				{
					if (Decimal.TryParse(splitted[7], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out cardAmount))
					{
						this.Sale.CardAmount = cardAmount;
						total += cardAmount;
					}
				}

				decimal prepaidAmount;
				if (splitted.Length > 3)
				{
					if (Decimal.TryParse(splitted[3], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out prepaidAmount))
					{
						this.Sale.PrepaidAmount = prepaidAmount;
						total += prepaidAmount;
					}
				}

				decimal creditAmount;
				if (splitted.Length > 5)
				{
					if (Decimal.TryParse(splitted[5], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out creditAmount))
					{
						this.Sale.CreditAmount = creditAmount;
						total += creditAmount;
					}
				}

				decimal otherAmount;
				if (splitted.Length > 21)
				{
					if (Decimal.TryParse(splitted[21], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out otherAmount))
					{
						this.Sale.OtherAmount = otherAmount;
						total += otherAmount;
					}
				}

				// Assigned even when no amount parsed, in which case Sum is 0.
				this.Sale.Sum = total;
			}
			break;


			// Code 20 reads ShiftNumber from field 1 and OperatorId from field 9.
			case 20:
			{
				this.Status = new ShiftStatus();

				int recordsCount;
				if (Int32.TryParse(splitted[1], out recordsCount))
				{
					this.Status.ShiftNumber = recordsCount;
				}

				// TryParse overwrites the initial 0 either way and sets 0 on failure, so
				// OperatorId is assigned only when field 9 parses.
				var newControlTapeRecordDataOffset = 0;
				if (splitted.Length > 9)
				{
					if (Int32.TryParse(splitted[9], out newControlTapeRecordDataOffset))
					{
						this.Status.OperatorId = newControlTapeRecordDataOffset;
					}
				}
			}
			break;


			// Any other code, even one that parsed as an integer, leaves all four result
			// properties null.
			default:
			break;
		}
	}
	#endregion Protected Methods
	
	#region Public Methods
	/// <summary>
	/// Prints only Response and Receipt. For any code other than 17 Receipt is null, and
	/// string.Format renders null as empty text.
	/// </summary>
	public override string ToString()
	{
		return
			string.Format("FiscalResponse : {0}\n"
			              , this.Response)
		       +
		       string.Format("FiscalBaseInfo : {0}\n"
			                 , this.Receipt);
	}
	#endregion Public Methods
}
