/*
 * StateFile keeps two integers in memory and mirrors them to an 8-byte file: the constructor loads
 * them once, and each setter that changes a value rewrites both. It logs read and write failures
 * instead of throwing them. ByteConverter packs numbers into decimal digits, two per byte with the
 * high nibble first; ToBytes packs them and HashBytes unpacks them. The date readers split the
 * unpacked number into fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NLog;

internal sealed class StateFile
{
	private static readonly Logger Log = LogManager.GetCurrentClassLogger();

	private readonly string _fileName;
	private int _firstValue;
	private int _secondValue;

	public StateFile(string fileName)
	{
		_fileName = fileName;

		Update();
	}

	/// <summary>
	/// Both fields are reset first, so a missing file leaves zeros. A read error is logged rather
	/// than thrown.
	/// </summary>
	private void Update()
	{
		_firstValue = 0;
		_secondValue = 0;

		try
		{
			if (File.Exists(_fileName))
			{
				var data = File.ReadAllBytes(_fileName);
				_firstValue = BitConverter.ToInt32(data, 0);
				_secondValue = BitConverter.ToInt32(data, 4);
			}
		}
		catch (Exception e)
		{
			Log.Error(e, "Blok-Schlüssel [{0}] konnte nicht gelesen werden", _fileName);
		}
	}

	public int FirstValue
	{
		get => _firstValue;
		set
		{
			// Skipping unchanged values avoids rewriting the file.
			if (_firstValue == value) return;

			_firstValue = value;
			UpdateValue();
		}
	}

	public int SecondValue
	{
		get => _secondValue;
		set
		{
			if (_secondValue == value) return;

			_secondValue = value;
			UpdateValue();
		}
	}

	/// <summary>
	/// Always writes both values, 4 bytes each in machine byte order, replacing the file. This
	/// matches the offsets 0 and 4 that Update reads.
	/// </summary>
	private void UpdateValue()
	{
		try
		{
			var data1 = BitConverter.GetBytes(_firstValue);
			var data2 = BitConverter.GetBytes(_secondValue);

			var data = new byte[data1.Length + data2.Length];
			Buffer.BlockCopy(data1, 0, data, 0, data1.Length);
			Buffer.BlockCopy(data2, 0, data, data1.Length, data2.Length);

			File.WriteAllBytes(_fileName, data);
		}
		catch (Exception e)
		{
			Log.Error(e, "Blok-Schlüssel [{0}] konnte nicht geschrieben werden", _fileName);
		}
	}
}

internal static class ByteConverter
{
	/// <summary>
	/// Digits are pushed least significant first, so popping gives the most significant first: 1234
	/// becomes 0x12,0x34. Zero or a negative value gives one zero byte.
	/// </summary>
	public static byte[] ToBytes(this long value)
	{
		var result = new Stack<byte>();

		while (value > 0)
		{
			result.Push((byte)(value % 10));
			value /= 10;
		}

		if (result.Count == 0)
			return new byte[1];

		// The zero is pushed last, so it becomes the leading digit: 123 becomes 0x01,0x23.
		if (result.Count % 2 != 0)
			result.Push(0);

		var data = new byte[result.Count / 2];
		for (var i = 0; i < data.Length; i++)
		{
			var last = result.Pop();

			var cur = result.Pop();
			data[i] = (byte)(((last & 0xF) << 4) | (cur & 0xF));
		}

		return data;
	}

	/// <summary>
	/// Little-endian, using at most the first 8 bytes.
	/// </summary>
	public static long ToLong(this byte[] data)
	{
		long result = 0;

		for (var i = 0; i < Math.Min(8, data.Length); i++)
			result |= ((long)data[i]) << (8 * i);

		return result;
	}

	/// <summary>
	/// Each byte is read as two decimal digits, tens in the high nibble: 0x12,0x34 gives 1234.
	/// </summary>
	public static long HashBytes(this byte[] data)
	{
		long result = 0;

		for (var i = 0; i < data.Length; i++)
		{
			var cur = data[i];

			result *= 100;
			result += 10 * (cur >> 4);
			result += cur & 0xF;
		}

		return result;
	}

	public static byte[] ToBytes(this DateTime date)
	{
		// Packs the date as yyyyMMdd followed by HHmmss. A four-digit year gives 14 digits, so 7
		// bytes.
		long ticks = date.Year * 10000 + date.Month * 100 + date.Day;
		long ticks2 = date.Hour * 10000 + date.Minute * 100 + date.Second;

		return ToBytes(ticks * 1000000 + ticks2);
	}

	public static DateTime ToDateTime(this byte[] data)
	{
		var bits = HashBytes(data);

		var year = (int)(bits / 10000);
		var month = (int)(bits % 10000 / 100);
		var day = (int)(bits % 100);

		// These are range checks only. A day the month lacks still reaches the constructor, which
		// throws.
		if (year < 1)
			return DateTime.MinValue;
		if (month < 1)
			return DateTime.MinValue;
		if (month > 12)
			return DateTime.MinValue;
		if (day < 1)
			return DateTime.MinValue;
		if (day > 31)
			return DateTime.MinValue;

		// Two-digit years are taken as 19xx.
		if (year < 100)
			year += 1900;

		return new DateTime(year, month, day);
	}

	/// <summary>
	/// Decodes HHmmss onto day one of year one. Any out-of-range field yields MinValue.
	/// </summary>
	public static DateTime ToDateTimeDetailed(this byte[] data)
	{
		var bits2 = HashBytes(data);

		var hour = (int)(bits2 / 10000);
		var minute = (int)(bits2 % 10000 / 100);
		var second = (int)(bits2 % 100);

		if (hour < 0)
			return DateTime.MinValue;
		if (hour > 23)
			return DateTime.MinValue;
		if (minute < 0)
			return DateTime.MinValue;
		if (minute > 59)
			return DateTime.MinValue;
		if (second < 0)
			return DateTime.MinValue;
		if (second > 59)
			return DateTime.MinValue;

		return new DateTime(1, 1, 1, hour, minute, second);
	}

	public static string ToHexString(this byte[] data)
	{
		var result = new StringBuilder();
		for (var i = 0; i < data.Length; i++)
			result.AppendFormat("{0:X02}", data[i]);

		return result.ToString();
	}

	/// <summary>
	/// Drops bytes 0x00, 0xDD through 0xE0 and 0xFF before formatting.
	/// </summary>
	public static string ToCompactHexString(this byte[] data)
	{
		return ToHexString(Array.FindAll(data, b => b != 0x00 && b != 0xDD && b != 0xDE && b != 0xDF && b != 0xE0 && b != 0xFF));
	}
}
