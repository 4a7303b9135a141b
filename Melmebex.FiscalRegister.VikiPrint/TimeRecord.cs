/*
 * Groups a label, an hour count, a numeric format code, a separator and a precision as plain
 * properties. It also derives a read-only status label from Format alone.
 */
using System;
#region Usings
using Melmebex.Core.Helpers;
#endregion Usings


internal class TimeRecord
{
	#region Private Fields
	private string label;
	private int hours;
	private int format;
	private String separator;
	private int precision;
	#endregion Private Fields
	
	#region Constructors
	public TimeRecord()
	{
	}
	#endregion Constructors
	
	#region Properties
	public string Label
	{
		get
		{
			return this.label;
		}
		
		set
		{
			this.label = value;
		}
	}

	public int Hours
	{
		get
		{
			return this.hours;
		}
		
		set
		{
			this.hours = value;
		}
	}
	
	public int Format
	{
		get
		{
			return this.format;
		}
		
		set
		{
			this.format = value;
		}
	}
	
	public String Separator
	{
		get
		{
			return this.separator;
		}
		
		set
		{
			this.separator = value;
		}
	}
	
	public int Precision
	{
		get
		{
			return this.precision;
		}
		
		set
		{
			this.precision = value;
		}
	}
	
	/// <summary>
	/// Only Format values 9, 7 and 3 map to named labels. Every other value, including the default
	/// 0, falls through to the final fallback label, and Label, Hours and the other members play no
	/// part in the result.
	/// </summary>
	public String StatusText
	{
		get
		{
			if (this.Format == 9)
			{
				return "ФН Фискальный";
			}
			else
			{
				if (this.Format == 7)
				{
					return "ФН Переходный";
				}
				else
				{
					if (this.Format == 3)
					{
						return "ФН Отработавший";
					}
				}
			}

			return "Неизвестный";
		}
	}
	#endregion Properties
}
