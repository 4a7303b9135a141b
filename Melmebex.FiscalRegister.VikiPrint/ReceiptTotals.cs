/// <summary>
/// Holds the counts and decimal amounts that ResponseParser reads from a reply with code 17, each
/// member from its own fixed field index. A member whose field is missing or does not parse keeps
/// its default of 0, so a 0 here cannot tell a real zero from an absent field.
/// </summary>
internal class ReceiptTotals
{
	#region Private Fields
	private int transactionCount;
	private decimal transactionTotal;
	private int voidCount;
	private decimal voidTotal;
	private int refundCount;
	private decimal refundTotal;
	/// <summary>
	/// Filled from field 74, so it needs a reply of at least 75 fields.
	/// </summary>
	private int correctionCount;
	private decimal correctionTotal;
	/// <summary>
	/// Filled from field 17; unlike the other counts, it has no matching amount member.
	/// </summary>
	private int discountCount;
	/// <summary>
	/// Filled from field 106, so it needs a reply of at least 107 fields.
	/// </summary>
	private decimal grandTotal;
	#endregion Private Fields
	
	#region Constructors
	public ReceiptTotals()
	{
	}
	#endregion Constructors
	
	#region Properties

	public int TransactionCount
	{
		get
		{
			return this.transactionCount;
		}
		
		set
		{
			this.transactionCount = value;
		}
	}
	
	public decimal TransactionTotal
	{
		get
		{
			return this.transactionTotal;
		}
		
		set
		{
			this.transactionTotal = value;
		}
	}
	
	public int VoidCount
	{
		get
		{
			return this.voidCount;
		}
		
		set
		{
			this.voidCount = value;
		}
	}
	
	public decimal VoidTotal
	{
		get
		{
			return this.voidTotal;
		}
		
		set
		{
			this.voidTotal = value;
		}
	}
	
	public int RefundCount
	{
		get
		{
			return this.refundCount;
		}
		
		set
		{
			this.refundCount = value;
		}
	}
	
	public decimal RefundTotal
	{
		get
		{
			return this.refundTotal;
		}
		
		set
		{
			this.refundTotal = value;
		}
	}
	
	public int CorrectionCount
	{
		get
		{
			return this.correctionCount;
		}
		
		set
		{
			this.correctionCount = value;
		}
	}
	
	public decimal CorrectionTotal
	{
		get
		{
			return this.correctionTotal;
		}
		
		set
		{
			this.correctionTotal = value;
		}
	}
	
	public int DiscountCount
	{
		get
		{
			return this.discountCount;
		}
		
		set
		{
			this.discountCount = value;
		}
	}
	
	public decimal GrandTotal
	{
		get
		{
			return this.grandTotal;
		}
		
		set
		{
			this.grandTotal = value;
		}
	}
	#endregion Properties
}
