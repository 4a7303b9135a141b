/// <summary>
/// Carries a Request value and an Options value, and also exposes Options read back as a taxation
/// type; neither setter checks its value.
/// </summary>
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
	
	/// <summary>
	/// Системы налогообложения регистрации: биты <see cref="Options"/> в порядке <see cref="Melmebex.Core.Enums.Devices.FiscalRegister.eTaxationType"/>
	/// </summary>
	public Melmebex.Core.Enums.Devices.FiscalRegister.eTaxationType TaxationType
	{
		get
		{
			// A plain numeric cast through int with no lookup or validation. An Options value of 3
			// yields the eTaxationType whose value is 3, and a value outside that enum passes
			// through unchanged.
			return (Melmebex.Core.Enums.Devices.FiscalRegister.eTaxationType)(int)this.options;
		}
	}
	#endregion Properties
}
