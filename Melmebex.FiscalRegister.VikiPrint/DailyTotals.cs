/// <summary>
/// Holds five decimal money totals that ResponseParser fills from a reply with code 5, 7, 21 or 22,
/// each from its own field position. A total whose field is missing or does not parse stays at 0.
/// </summary>
internal class DailyTotals
{
	#region Private Fields
	private decimal cashTotal;
	private decimal cardTotal;
	private decimal prepaidTotal;
	private decimal creditTotal;
	/// <summary>
	/// Filled from field 14 of the split reply, and only when the reply has at least 15 fields.
	/// </summary>
	private decimal otherTotal;
	#endregion Private Fields
	
	#region Constructors
	public DailyTotals()
	{
	}
	#endregion Constructors
	
	#region Properties

	public decimal CashTotal
	{
		get
		{
			return this.cashTotal;
		}
		
		set
		{
			this.cashTotal = value;
		}
	}
	
	public decimal CardTotal
	{
		get
		{
			return this.cardTotal;
		}
		
		set
		{
			this.cardTotal = value;
		}
	}
	
	public decimal PrepaidTotal
	{
		get
		{
			return this.prepaidTotal;
		}
		
		set
		{
			this.prepaidTotal = value;
		}
	}
	
	public decimal CreditTotal
	{
		get
		{
			return this.creditTotal;
		}
		
		set
		{
			this.creditTotal = value;
		}
	}
	
	public decimal OtherTotal
	{
		get
		{
			return this.otherTotal;
		}
		
		set
		{
			this.otherTotal = value;
		}
	}
	#endregion Properties
}
