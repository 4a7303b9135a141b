/*
 * Reads and writes integers and byte ranges with their byte order reversed relative to
 * BitConverter, which on a little-endian host puts big-endian data on the stream. Each Write
 * method turns a value into BitConverter bytes and passes them to WriteCore. Each Read method
 * fills a zeroed buffer through ReadCore and converts it back. Both cores validate with
 * CheckRange, then walk the range from its last position down to its first through
 * ForEachDescending, so the highest-indexed byte is written or filled first.
 */
using System;
using System.IO;


/// <summary>
/// Big-endian reading and writing helpers for BinaryReader and BinaryWriter
/// </summary>
internal static class BinaryExtensions
{
	#region Methods (24) 


	// Public Methods (19) 

	public static int BitLength( int value )
	{
		// Returns a byte count, not a bit count: the whole part of log2 divided by 8, plus one.
		// For 255, log2 is about 7.99, giving 7 / 8 + 1 = 1; for 256 it is 8, giving 2. Zero and
		// negative values count as one byte.
		if ( value > 0 )
			return (int)( Math.Log( value ) / Math.Log( 2.0 ) ) / 8 + 1;
		return 1;
	}

	public static int LengthOrZero( byte[] bytes )
	{
		if ( bytes == null )
			return 0;
		return bytes.Length;
	}

	public static bool TestFlags( byte value )
	{
		// True only when all five low bits are set; RecordReader uses this on a tag's first byte
		// to decide whether more tag bytes follow.
		return ( value & 0x1f ) == 0x1f;
	}

	public static bool HasExtendedFlags( byte value )
	{
		// True when the high bit is set; RecordReader keeps appending tag bytes while this holds.
		return ( value & 0x80 ) > 0;
	}

	public static void WriteInt16( this BinaryWriter writer, short value )
	{
		// The BitConverter bytes go out last to first, so 0x0102 on a little-endian host is
		// written as 0x01 then 0x02.
		WriteByteArray( writer, BitConverter.GetBytes( value ) );
	}

	public static void WriteInt32( this BinaryWriter writer, int value )
	{
		WriteByteArray( writer, BitConverter.GetBytes( value ) );
	}

	public static void WriteInt64( this BinaryWriter writer, long value )
	{
		WriteByteArray( writer, BitConverter.GetBytes( value ) );
	}

	public static void WriteUInt16( this BinaryWriter writer, ushort value )
	{
		WriteByteArray( writer, BitConverter.GetBytes( value ) );
	}

	public static void WriteUInt32( this BinaryWriter writer, uint value )
	{
		WriteByteArray( writer, BitConverter.GetBytes( value ) );
	}

	public static void WriteUInt64( this BinaryWriter writer, ulong value )
	{
		WriteByteArray( writer, BitConverter.GetBytes( value ) );
	}

	public static void WriteByteArray( this BinaryWriter writer, byte[] buffer )
	{
		if ( buffer == null )
			throw new ArgumentNullException( ResourceStore.LookupString( 21438 ) );
		WriteCore( writer, buffer, 0, buffer.Length );
	}

	public static void WriteByteRange( this BinaryWriter writer, byte[] bytes, int index, int count )
	{
		WriteCore( writer, bytes, index, count );
	}

	public static short ReadInt16( this BinaryReader reader, int count = 2 )
	{
		// The count parameter reads a field shorter than the type and zero-fills the high-order
		// bytes: count 2 over 0x01 0x02 builds {02, 01, 00, 00}, which ReadInt32 turns into 258 on
		// a little-endian host.
		return BitConverter.ToInt16( ReadBytes( reader, 2, count ), 0 );
	}

	public static int ReadInt32( this BinaryReader reader, int count = 4 )
	{
		return BitConverter.ToInt32( ReadBytes( reader, 4, count ), 0 );
	}

	public static long ReadInt64( this BinaryReader reader, int count = 8 )
	{
		return BitConverter.ToInt64( ReadBytes( reader, 8, count ), 0 );
	}

	public static ushort ReadUInt16( this BinaryReader reader, int count = 2 )
	{
		return BitConverter.ToUInt16( ReadBytes( reader, 2, count ), 0 );
	}

	public static uint ReadUInt32( this BinaryReader reader, int count = 4 )
	{
		return BitConverter.ToUInt32( ReadBytes( reader, 4, count ), 0 );
	}

	public static ulong ReadUInt64( this BinaryReader reader, int count = 8 )
	{
		return BitConverter.ToUInt64( ReadBytes( reader, 8, count ), 0 );
	}

	public static void ReadByteArray( this BinaryReader reader, byte[] buffer )
	{
		if ( buffer == null )
			throw new ArgumentNullException( ResourceStore.LookupString( 21434 ) );
		ReadCore( reader, buffer, 0, buffer.Length );
	}

	public static byte[] ReadBytes( this BinaryReader reader, int end, int sizeToRead )
	{
		if ( end < 0 )
			throw new ArgumentOutOfRangeException( ResourceStore.LookupString( 21414 ), ResourceStore.LookupString( 21411 ) );
		if ( sizeToRead < 0 || sizeToRead > end )
			throw new ArgumentOutOfRangeException( ResourceStore.LookupString( 21456 ), ResourceStore.LookupString( 21471 ) );
		// The buffer has end bytes, all zero; sizeToRead bytes fill positions sizeToRead - 1 down
		// to 0 and the upper positions stay zero, which the two checks above keep within 0..end.
		byte[] buffer = new byte[ end ];
		ReadCore( reader, buffer, 0, sizeToRead );
		return buffer;
	}

	public static void ReadByteRange( this BinaryReader reader, byte[] buffer, int index, int count )
	{
		ReadCore( reader, buffer, index, count );
	}


	// Internal and Private Methods (4) 

	internal static void CheckRange( byte[] buffer, int index, int count )
	{
		int length = LengthOrZero( buffer );
		if ( count < 0 )
			throw new ArgumentOutOfRangeException( ResourceStore.LookupString( 22418 ), ResourceStore.LookupString( 22425 ) );
		if ( index < 0 )
			throw new ArgumentOutOfRangeException( ResourceStore.LookupString( 22453 ), ResourceStore.LookupString( 22425 ) );
		// A null or empty buffer gets only the sign checks; any other buffer must contain
		// positions index through index + count - 1, and an index at or past its end is rejected
		// even for a zero count.
		if ( length > 0 )
		{
			if ( index >= length )
				throw new ArgumentOutOfRangeException( ResourceStore.LookupString( 22453 ), ResourceStore.LookupString( 22520 ) );
			if ( index + count > length )
				throw new ArgumentOutOfRangeException( ResourceStore.LookupString( 21567 ), ResourceStore.LookupString( 21548 ) );
		}
	}

	private static void ForEachDescending( int index, int count, Action<int> action )
	{
		// Reuses count as the last position: index 2 and count 3 visit 4, 3, 2, and a count of
		// zero makes no call.
		count = index + count - 1;
		while ( count >= index )
		{
			action( count );
			count--;
		}
	}

	private static void WriteCore( BinaryWriter writer, byte[] bytes, int index, int count )
	{
		// The lambda only captures writer and bytes here; it first runs inside ForEachDescending,
		// after the null and range checks.
		Action<int> write = pos => writer.Write( bytes[ pos ] );

		if ( writer == null )
			throw new ArgumentNullException( ResourceStore.LookupString( 21645 ) );
		CheckRange( bytes, index, count );
		ForEachDescending( index, count, write );
	}

	private static void ReadCore( BinaryReader reader, byte[] buffer, int index, int count )
	{
		// Each call consumes one byte, so the first stream byte lands in the highest position of
		// the range; BinaryReader.ReadByte throws EndOfStreamException if the stream runs out
		// partway.
		Action<int> read = pos => buffer[ pos ] = reader.ReadByte();

		if ( reader == null )
			throw new ArgumentNullException( ResourceStore.LookupString( 21919 ) );
		CheckRange( buffer, index, count );
		ForEachDescending( index, count, read );
	}

	#endregion Methods 
}
