/*
 * Describes one stored record by an unsigned id, a name and a creation time. ToString passes the
 * object to the ToJson helper with fixed flags.
 */
using System;
#region Usings
using Melmebex.Core.Helpers;
#endregion Usings


internal class FileRecord
{
	#region Private Fields
	private uint recordId;
	/// <summary>
	/// Starts null, while CreatedAt starts at DateTime.MinValue because it is not nullable.
	/// </summary>
	private String recordName;
	private System.DateTime createdAt;
	#endregion Private Fields
	
	#region Constructors
	public FileRecord()
	{
	}
	#endregion Constructors
	
	#region Properties
	public UInt32 RecordId
	{
		get
		{
			return this.recordId;
		}
		
		set
		{
			this.recordId = value;
		}
	}
	
	public String RecordName
	{
		get
		{
			return this.recordName;
		}
		
		set
		{
			this.recordName = value;
		}
	}
	
	public System.DateTime CreatedAt
	{
		get
		{
			return this.createdAt;
		}
		
		set
		{
			this.createdAt = value;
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
