/*
 * Wraps an Options value, a Features value and a nested ReportDocument as plain properties. Its
 * ToString passes the object to the ToJson helper with fixed flags.
 */
#region Usings
using Melmebex.Core.Helpers;
#endregion Usings


internal class ReportEnvelope
{
	#region Private Fields
	private Options info;
	private Features details;
	/// <summary>
	/// Null until assigned, and a new ReportDocument starts with its own properties at their
	/// defaults.
	/// </summary>
	private ReportDocument document;
	#endregion Private Fields
	
	#region Constructors
	public ReportEnvelope()
	{
	}
	#endregion Constructors
	
	#region Properties
	public Options Info
	{
		get
		{
			return this.info;
		}
		
		set
		{
			this.info = value;
		}
	}
	
	public Features Details
	{
		get
		{
			return this.details;
		}
		
		set
		{
			this.details = value;
		}
	}
	
	public ReportDocument Document
	{
		get
		{
			return this.document;
		}
		
		set
		{
			this.document = value;
		}
	}
	#endregion Properties
	
	#region Public Methods
	public override string ToString()
	{
		return this.ToJson(false, false, false, true);
	}
	#endregion Public Methods
}
