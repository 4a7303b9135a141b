/*
 * Pairs an OperationMode header with a Category footer as plain settable properties. Nothing links
 * or validates the two, and unlike ReportEnvelope it has no ToString override.
 */
using System.ComponentModel;
#region Usings
using Melmebex.Core.Helpers;
#endregion Usings


internal class ReportDocument
{
	#region Private Fields
	private OperationMode header;
	private Category footer;
	#endregion Private Fields
	
	#region Constructors
	public ReportDocument()
	{
	}
	#endregion Constructors
	
	#region Properties

	public OperationMode Header
	{
		get
		{
			return this.header;
		}
		
		set
		{
			this.header = value;
		}
	}
	
	public Category Footer
	{
		get
		{
			return this.footer;
		}
		
		set
		{
			this.footer = value;
		}
	}
	#endregion Properties
}
