internal class CommandContext
{
	#region Private Fields
	private ValueFlags request;
	private Phase options;
	#endregion Private Fields
	
	#region Constructors
	public CommandContext()
	{
	}
	#endregion Constructors
	
	#region Properties

	public ValueFlags Request
	{
		get
		{
			return this.request;
		}
		
		set
		{
			this.request = value;
		}
	}
	
	public Phase Options
	{
		get
		{
			return this.options;
		}
		
		set
		{
			this.options = value;
		}
	}
	#endregion Properties
}
