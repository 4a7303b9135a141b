/// <summary>
/// Holds a shift number and an operator id that ResponseParser fills for reply code 20 from fields
/// 1 and 9. Either one stays 0 when its field is missing or does not parse.
/// </summary>
internal class ShiftStatus
{
	#region Private Fields
	private int shiftNumber;
	private int operatorId;
	#endregion Private Fields
	
	#region Constructors
	public ShiftStatus()
	{
	}
	#endregion Constructors
	
	#region Properties

	public int ShiftNumber
	{
		get
		{
			return this.shiftNumber;
		}
		
		set
		{
			this.shiftNumber = value;
		}
	}
	
	public int OperatorId
	{
		get
		{
			return this.operatorId;
		}
		
		set
		{
			this.operatorId = value;
		}
	}
	#endregion Properties
}
