/*
 * Parses tag-length-value records from a stream and holds each as a Record of a numeric tag and
 * its raw value bytes. ReadRecord reads the tag through Read7BitInt, the length through
 * ReadLength, then the value through ReadData, and reports how many header and declared data bytes
 * it covered. Record interprets the bytes on demand as NUL-terminated ASCII text, an integer or a
 * decimal, and formats itself for display. ErrorFactory builds the InvalidDataException used for
 * bad sizes.
 */
#region using

using System;
using System.IO;
using System.Linq;
using System.Text;
#endregion

/// <summary>
/// Reads tag-length-value records from a stream
/// </summary>
internal class RecordReader : BinaryReader
{
	#region Constructors (1) 

	public RecordReader( Stream aInput )
		: base( aInput )
	{
	}

	#endregion Constructors 


	#region Methods (3) 


	// Public Methods (3) 

	public int ReadRecord( out Record aOut )
	{
		int tagCount;
		int tag = Read7BitInt( out tagCount );
		int lengthCount;
		int length = ReadLength( out lengthCount );
		byte[] bytes = ReadData( length );
		aOut = new Record( tag, bytes );
		// Sums the declared length with the tag and length header bytes: a two-byte tag and a
		// one-byte length of 5 give 8.
		return length + tagCount + lengthCount;
	}

	private byte[] ReadData( int aCount )
	{
		if ( aCount < 0 )
			throw ErrorFactory.CreateInvalidSizeError( aCount );

		using ( MemoryStream buffer = new MemoryStream() )
		{
			// Chunks are capped at 4096 bytes so a large declared length is not allocated up
			// front; a zero length skips the loop and yields an empty array.
			byte[] chunk = new byte[ Math.Min( aCount, 4096 ) ];
			int remaining = aCount;
			while ( remaining > 0 )
			{
				int n = Read( chunk, 0, Math.Min( chunk.Length, remaining ) );
				// Stops at end of stream, so the returned array can be shorter than aCount.
				if ( n == 0 )
					break;
				buffer.Write( chunk, 0, n );
				remaining -= n;
			}
			return buffer.ToArray();
		}
	}

	public int Read7BitInt( out int aOut )
	{
		int result = 0;
		byte n = ReadByte();

		aOut = 1;
		result = n;
		// A first byte whose low five bits are not all set is the whole tag.
		if ( !BinaryExtensions.TestFlags( n ) )
			return result;

		// Otherwise up to three more bytes are shifted in as the new low byte, stopping after one
		// without the high bit: 0x9F 0x02 gives tag 0x9F02 with aOut 2.
		for ( int i = 0; i < 3; i++ )
		{
			n = ReadByte();
			result = result << 8;
			result |= n;
			aOut = aOut + 1;
			if ( !BinaryExtensions.HasExtendedFlags( n ) )
				break;
		}
		return result;
	}

	public int ReadLength( out int aOut )
	{
		int count = 0;
		int n = ReadByte();

		aOut = 1;
		// Short form: a first byte up to 0x7F is the length itself.
		if ( n <= 0x7f )
			return n;

		// Long form: the low seven bits give how many big-endian length bytes follow, at most
		// four. 0x82 0x01 0x00 yields 256 with aOut 3; 0x80 reads nothing further and yields 0.
		count = n & 0x7f;
		if ( count > 4 )
			throw ErrorFactory.CreateInvalidSizeError( count );

		aOut = aOut + count;
		return BinaryExtensions.ReadInt32( this, count );
	}

	#endregion Methods 

}



internal class Record
{
	#region Fields (3) 

	public readonly int Code;
	public readonly byte[] Data;

	/// <summary>
	/// Used only by Text; the string constructor encodes through Encoding.ASCII instead.
	/// </summary>
	private readonly Encoding ascii = Encoding.GetEncoding( "ASCII" );

	#endregion Fields 

	#region Constructors (4) 

	public Record( int aTag )
	{
		Code = aTag;
		Data = null;
	}

	public Record( int aTag, byte[] aBytes )
	{
		Code = aTag;
		Data = aBytes;
	}

	public Record( int aTag, byte aByte )
	{
		Code = aTag;
		byte[] bytes = new byte[ 1 ];
		bytes[ 0 ] = aByte;
		Data = bytes;
	}

	public Record( int aTag, string aString )
	{
		Code = aTag;
		Data = Encoding.ASCII.GetBytes( aString );
	}

	#endregion Constructors 




	#region Properties (4) 

	public string Text
	{
		get
		{
			byte[] lBytes = Data;
			if ( lBytes == null || lBytes.Length == 0 )
				return string.Empty;
			// ASCII decoding turns bytes above 0x7F into '?'; text ends at the first NUL, so
			// "12\0\0" reads as "12".
			string s = ascii.GetString( Data );
			int i = s.IndexOf( (char)0 );
			if ( i == 0 )
				return string.Empty;
			if ( i > 0 )
				s = s.Substring( 0, i );
			return s;
		}
	}

	public int IntValue
	{
		get
		{
			string s = Text;
			int result;
			// Parses with the current culture and default integer style; empty or unparsable text
			// becomes 0.
			if ( Int32.TryParse( s, out result ) )
				return result;
			return 0;
		}
	}

	public decimal DecimalValue
	{
		get
		{
			string s = Text;
			decimal result;
			// Accepts only a decimal point and a leading sign under invariant culture, so "-12.50"
			// parses but "1,000" or surrounding spaces give 0.
			if ( Decimal.TryParse( s, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out result ) )
				return result;
			return 0.0M;
		}
	}

	/// <summary>
	/// Looking at these bytes we make an educated guess at what this could
	/// be interpreted as
	/// </summary>
	private bool OpaqueBytes
	{
		get
		{
			byte[] lbytes = Data;
			if ( lbytes == null || lbytes.Length == 0 )
				return true;
			// False as soon as any byte is 0x00 or lies in 0x80-0xBF, so a single NUL sends
			// ToString to the byte-by-byte listing.
			return lbytes.All( x => ( x >= 0x1 && x <= 0x7f ) || x >= 0xc0 );
		}
	}

	#endregion Properties 




	#region Methods (1) 


	// Public Methods (1) 

	public override string ToString()
	{
		int tag = Code;
		string tagText;
		// Tags above 0xFF use a different format string from one-byte tags.
		if ( tag > 0xff )
			tagText = string.Format( ResourceStore.LookupString( 22296 ), Code );
		else
			tagText = string.Format( ResourceStore.LookupString( 22293 ), Code );

		// Data passing this test, including null or empty data, shows as tag and Text; other data
		// is listed byte by byte between header and footer formats that carry the tag text.
		if ( OpaqueBytes )
			return string.Format( ResourceStore.LookupString( 22396 ), tagText, Text );

		StringBuilder text = new StringBuilder();
		text.AppendFormat( ResourceStore.LookupString( 22371 ), tagText );

		byte[] bytes = Data;
		int i = 0;
		while ( i < bytes.Length )
		{
			byte b = bytes[ i ];
			text.AppendFormat( ResourceStore.LookupString( 22293 ), b );
			i++;
		}
		text.AppendFormat( ResourceStore.LookupString( 22379 ), tagText );

		return text.ToString();
	}

	#endregion Methods 
}


internal static class ErrorFactory
{
	public static InvalidDataException CreateInvalidHeaderError( int aTag )
	{
		// Both errors fill the shared exceptionMessage template with a resource label and the
		// offending value.
		return new InvalidDataException( string.Format( exceptionMessage, ResourceStore.LookupString( 22300 ), aTag ) );
	}

	public static InvalidDataException CreateInvalidSizeError( int aSize )
	{
		return new InvalidDataException( string.Format( exceptionMessage, ResourceStore.LookupString( 22414 ), aSize ) );
	}

	private static readonly string exceptionMessage = ResourceStore.LookupString( 22451 );
}
