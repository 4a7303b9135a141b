/*
 * Holds one backup entry as plain settable properties: an unsigned id, an optional date and an
 * unsigned size. ToString passes the object to the ToJson helper with fixed flags.
 */
using System;
#region Usings
using Melmebex.Core.Helpers;
#endregion Usings


internal class BackupRecord
{
	#region Private Fields
	private uint backupId;
	/// <summary>
	/// Nullable, so a record can exist with no known date; it starts as null until assigned.
	/// </summary>
	private Nullable<System.DateTime> backupDate;
	private uint backupSize;
	#endregion Private Fields
	
	#region Constructors
	public BackupRecord()
	{
	}
	#endregion Constructors
	
	#region Properties
	public UInt32 BackupId
	{
		get
		{
			return this.backupId;
		}
		
		set
		{
			this.backupId = value;
		}
	}
	
	public Nullable<System.DateTime> BackupDate
	{
		get
		{
			return this.backupDate;
		}
		
		set
		{
			this.backupDate = value;
		}
	}
	
	public UInt32 BackupSize
	{
		get
		{
			return this.backupSize;
		}
		
		set
		{
			this.backupSize = value;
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
