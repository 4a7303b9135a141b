/// <summary>
/// Keeps a FiscalMessage that cannot change after construction, because its setter is private, and
/// prints it with a prefix in ToString. The constructor stores the message before calling
/// Initialize, so Initialize can already read Response.
/// </summary>
internal class ResponseLog
{
	#region Private Fields
	private FiscalMessage response;
	#endregion Private Fields
	
	#region Constructors

	public ResponseLog(FiscalMessage message)
	{
		this.Response = message;
		this.Initialize();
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
	#endregion Properties
	
	#region Protected Methods
	protected void Initialize()
	{
	}
	#endregion Protected Methods
	
	#region Public Methods
	public override string ToString()
	{
		return
			string.Format("FiscalResponse : {0}"
			              , this.Response);
	}
	#endregion Public Methods
}
