/*
 * Decompresses a stream whose blocks are stored raw or coded with Huffman trees and
 * back-references into earlier output, and copies the result into another stream. CopyStreams
 * pulls decoded bytes from an Inflater, which reads block headers and symbols through a BitReader.
 * The Inflater also logs every byte it emits into an OutputWindow ring buffer, so later
 * back-references can copy from it. A block header must be read before its data. Pending match
 * state is kept between Read calls, so output can stop at any point within a block.
 */
using Melmebex.FiscalRegister.Mercury.Internal;
using System;
using System.IO;

namespace Melmebex.FiscalRegister.Mercury
{
	internal sealed class StreamHelper
	{
		/// <summary>
		/// Copies until Read returns 0. Read fills the whole buffer unless decoding has finished,
		/// so only the final chunk can be short.
		/// </summary>
		public static void CopyStreams(Stream input, Stream output)
		{
			byte[] buffer = new byte[81920];
			Inflater inflater = new Inflater(input);
			int len;
			while ((len = inflater.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, len);
			}
		}

		/// <summary>
		/// The decoder state persists across Read calls, so one instance must be read in order and
		/// cannot be rewound.
		/// </summary>
		public sealed class Inflater
		{
			private const int StoredBlock = 7;
			private const int FixedBlock = 4;
			private const int DynamicBlock = 6;
			private const int StoredLengthKey = 25811;
			private const int EndOfBlockSymbol = 256;
			private const int MaxLengthSymbol = 285;

			private BitReader _reader;
			private HuffmanTrees _trees;
			private bool _lastBlock;
			private int _storedRemaining;
			private long _blockStartBit;
			private long _blockEndBit;
			private bool _finished;
			/// <summary>
			/// Bytes of the current back-reference that are still to be copied when the caller's
			/// buffer filled up mid-match.
			/// </summary>
			private int _copyLength;
			/// <summary>
			/// Set after an end-of-block symbol, and at once for stored blocks so the Huffman
			/// branch in ReadBlock is skipped.
			/// </summary>
			private bool _endOfBlock;
			/// <summary>
			/// Ring buffer of recent output that back-reference distances count back into.
			/// </summary>
			private OutputWindow _window = new OutputWindow(32769);
			private int _blockType = -1;
			private int _copyDistance = -1;

			public Inflater(Stream stream)
			{
				_reader = new BitReader(stream);
			}

			/// <summary>
			/// Reads block headers as needed and returns fewer than count bytes only once the last
			/// block is exhausted. A ReadBlock result of 0 marks the current block as done, and
			/// _blockType = -1 then forces a new header on the next pass.
			/// </summary>
			public int Read(byte[] buffer, int offset, int count)
			{
				if (count == 0 || _finished)
				{
					return 0;
				}
				int total = 0;
				while (total < count)
				{
					while (_blockType < 0 && !_finished)
					{
						_finished = !ReadBlockHeader();
					}
					if (_finished)
					{
						break;
					}
					int read = ReadBlock(buffer, offset + total, count - total);
					if (read > 0)
					{
						total += read;
					}
					else
					{
						_blockType = -1;
					}
				}
				return total;
			}

			/// <summary>
			/// Returns false without reading once the previous block had its last-block flag set.
			/// Otherwise it reads a 1-bit last flag and then a 4-bit block type.
			/// </summary>
			private bool ReadBlockHeader()
			{
				if (_lastBlock)
				{
					return false;
				}
				_blockStartBit = _reader.BitsRead;
				_lastBlock = _reader.ReadBits(1) > 0;
				_blockType = _reader.ReadBits(4);
				if (_blockType == StoredBlock)
				{
					// Stored data starts on a byte boundary, so the partial byte left after the
					// header bits is dropped.
					_reader.AlignToByte();
					// The stored byte count is the 16-bit field XORed with StoredLengthKey.
					_storedRemaining = _reader.ReadBits(16) ^ StoredLengthKey;
					_trees = null;
					_endOfBlock = true;
				}
				else if (_blockType == FixedBlock)
				{
					_storedRemaining = 0;
					_trees = HuffmanTables.FixedTrees;
					_endOfBlock = false;
				}
				else if (_blockType == DynamicBlock)
				{
					HuffmanCode[] literalCodes;
					HuffmanCode[] distanceCodes;
					ReadDynamicCodes(_reader, out literalCodes, out distanceCodes);
					_storedRemaining = 0;
					_trees = HuffmanTables.BuildTrees(literalCodes, distanceCodes);
					_endOfBlock = false;
				}
				_blockEndBit = _reader.BitsRead;
				return true;
			}

			/// <summary>
			/// Returns the number of bytes written into buffer. A result of 0 means the block has
			/// nothing left to give.
			/// </summary>
			private int ReadBlock(byte[] buffer, int offset, int count)
			{
				int start = offset;
				if (_blockType == StoredBlock)
				{
					if (_storedRemaining > 0)
					{
						int chunk = Math.Min(count, _storedRemaining);
						_reader.ReadBytes(buffer, offset, chunk);
						_window.Write(buffer, offset, chunk);
						_storedRemaining -= chunk;
						count -= chunk;
						offset += chunk;
					}
				}
				else if (!_endOfBlock)
				{
					// Finishes a match cut short by a previous call before it decodes new symbols.
					if (_copyLength > 0)
					{
						CopyMatch(buffer, ref offset, ref count);
					}
					if (count > 0)
					{
						do
						{
							int symbol = DecodeSymbol(_reader, _trees.Literals);
							// The end-of-block symbol writes nothing, so the next call returns 0
							// unless bytes were already produced in this call.
							_endOfBlock = symbol == EndOfBlockSymbol;
							if (_endOfBlock)
							{
								break;
							}
							// Symbols below 256 are literal bytes.
							if (symbol < EndOfBlockSymbol)
							{
								buffer[offset++] = (byte)symbol;
								_window.WriteByte((byte)symbol);
								count--;
								continue;
							}
							// Symbols 257 to 285 start a back-reference: a length taken from the
							// symbol and extra bits, then a distance symbol with its own extra
							// bits.
							if (symbol <= MaxLengthSymbol)
							{
								int length = ReadLength(_reader, symbol);
								int distance = ReadDistance(_reader, _trees.Distances);
								_copyDistance = distance;
								_copyLength = length;
								CopyMatch(buffer, ref offset, ref count);
							}
						} while (count > 0);
					}
				}
				_blockEndBit = _reader.BitsRead;
				return offset - start;
			}

			/// <summary>
			/// Copies at most count bytes of the pending match and keeps the rest in _copyLength.
			/// When the distance is shorter than the length, the chunk of distance bytes is
			/// repeated. For example, distance 2 and length 5 after "ab" give chunk "ab", then
			/// "ab", "ab" and "a", which is "ababa". Each piece is also written back to the window.
			/// </summary>
			private void CopyMatch(byte[] buffer, ref int offset, ref int count)
			{
				int length = Math.Min(_copyLength, count);
				byte[] chunk = _window.Read(_copyDistance, Math.Min(length, _copyDistance));
				count = count - length;
				_copyLength -= length;
				while (length > chunk.Length)
				{
					Array.Copy(chunk, 0, buffer, offset, chunk.Length);
					offset = offset + chunk.Length;
					length -= chunk.Length;
					_window.Write(chunk, 0, chunk.Length);
				}
				Array.Copy(chunk, 0, buffer, offset, length);
				offset = offset + length;
				_window.Write(chunk, 0, length);
			}

			/// <summary>
			/// Returns true when count decoded bytes were consumed, and false if the data ended
			/// first.
			/// </summary>
			public bool Skip(int count)
			{
				byte[] buffer = new byte[1024];
				int read;
				while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
				{
					count -= read;
				}
				return count <= 0;
			}

			public void SkipToEnd()
			{
				byte[] buffer = new byte[1024];
				while (Read(buffer, 0, 1024) > 0)
				{
				}
			}

			/// <summary>
			/// Walks the tree one bit at a time, with a 1 bit going to One and a 0 bit to Zero,
			/// until it reaches a leaf.
			/// </summary>
			private static int DecodeSymbol(BitReader reader, HuffmanNode node)
			{
				while (node != null && !node.IsLeaf)
				{
					node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
				}
				return node.Value;
			}

			private static int ReadLength(BitReader reader, int symbol)
			{
				int baseValue;
				int extraBits;
				HuffmanTables.GetLengthBase(symbol, out baseValue, out extraBits);
				if (extraBits > 0)
				{
					return baseValue + reader.ReadBits(extraBits);
				}
				return baseValue;
			}

			/// <summary>
			/// The decoded distance code indexes the parallel base and extra-bit tables.
			/// </summary>
			private static int ReadDistance(BitReader reader, HuffmanNode tree)
			{
				int code = DecodeSymbol(reader, tree);
				int baseValue = HuffmanTables.DistanceBase[code];
				int extraBits = HuffmanTables.DistanceExtraBits[code];
				if (extraBits <= 0)
				{
					return baseValue;
				}
				return baseValue + reader.ReadBits(extraBits);
			}

			/// <summary>
			/// The header gives 257–288 literal/length codes, 1–32 distance codes and 4–19
			/// code-length codes. The code-length codes are 3 bits each, stored in CodeLengthOrder,
			/// and any not sent stay 0. One run of lengths covers both alphabets and is then split
			/// at literalCount.
			/// </summary>
			private void ReadDynamicCodes(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
			{
				int literalCount = reader.ReadBits(5) + 257;
				int distanceCount = reader.ReadBits(5) + 1;
				int codeLengthCount = reader.ReadBits(4) + 4;
				int[] order = HuffmanTables.CodeLengthOrder;
				int[] codeLengths = new int[19];
				for (int i = 0; i < codeLengthCount; i++)
				{
					codeLengths[order[i]] = reader.ReadBits(3);
				}
				HuffmanNode codeLengthTree = HuffmanTables.BuildTree(HuffmanTables.CreateCodes(codeLengths));
				int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
				literalCodes = new HuffmanCode[literalCount];
				for (int i = 0; i < literalCount; i++)
				{
					literalCodes[i].Length = lengths[i];
				}
				HuffmanTables.AssignCodes(literalCodes);
				distanceCodes = new HuffmanCode[distanceCount];
				for (int i = 0; i < distanceCount; i++)
				{
					distanceCodes[i].Length = lengths[i + literalCount];
				}
				HuffmanTables.AssignCodes(distanceCodes);
			}

			/// <summary>
			/// Symbols 0–15 are literal lengths. 16 repeats the previous length 3–6 times, so a
			/// previous length of 8 with extra bits 01 gives four more 8s. 17 and 18 skip 3–10 and
			/// 11–138 entries, which stay 0 from the array's default.
			/// </summary>
			private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
			{
				int[] lengths = new int[count];
				for (int i = 0; i < count; i++)
				{
					int symbol = DecodeSymbol(reader, tree);
					if (symbol < 16)
					{
						lengths[i] = symbol;
					}
					else if (symbol == 16)
					{
						int repeat = reader.ReadBits(2) + 3;
						for (int j = 0; j < repeat; j++)
						{
							lengths[i + j] = lengths[i - 1];
						}
						i += repeat - 1;
					}
					else if (symbol == 17)
					{
						int zeros = reader.ReadBits(3) + 3;
						i += zeros - 1;
					}
					else if (symbol == 18)
					{
						int zeros = reader.ReadBits(7) + 11;
						i += zeros - 1;
					}
				}
				return lengths;
			}
		}

		/// <summary>
		/// Bits are taken least-significant first from each byte. BitsRead counts consumed bits,
		/// including those dropped by alignment.
		/// </summary>
		private sealed class BitReader
		{
			private uint _bitBuffer;
			private int _bitPosition;
			private int _bitCount;
			private Stream _stream;
			internal long BitsRead;

			internal BitReader(Stream stream)
			{
				_stream = stream;
			}

			/// <summary>
			/// Bytes are loaded only as needed. For example, ReadBits(3) on an empty buffer loads
			/// one byte and returns bits 0–2; a following ReadBits(5) loads nothing, returns bits
			/// 3–7 and resets the buffer.
			/// </summary>
			internal int ReadBits(int count)
			{
				BitsRead += count;
				for (int missing = count - (_bitCount - _bitPosition); missing > 0; missing -= 8)
				{
					// At end of stream ReadByte returns -1, and the checked cast then throws
					// OverflowException.
					_bitBuffer |= checked((uint)_stream.ReadByte()) << _bitCount;
					_bitCount += 8;
				}
				int result = (int)(_bitBuffer >> _bitPosition) & ((1 << count) - 1);
				_bitPosition += count;
				if (_bitCount == _bitPosition)
				{
					_bitCount = _bitPosition = 0;
					_bitBuffer = 0u;
					return result;
				}
				// Shifts out consumed whole bytes so the 32-bit buffer does not fill up over
				// successive reads.
				if (_bitPosition >= 8)
				{
					_bitBuffer >>= _bitPosition;
					_bitCount -= _bitPosition;
					_bitPosition = 0;
				}
				return result;
			}

			/// <summary>
			/// At most 7 unread bits remain here, because ReadBits loads bytes only as needed, so
			/// this drops just the partial byte.
			/// </summary>
			internal void AlignToByte()
			{
				if (_bitCount != _bitPosition)
				{
					BitsRead += _bitCount - _bitPosition;
				}
				_bitCount = _bitPosition = 0;
				_bitBuffer = 0u;
			}

			/// <summary>
			/// Loops because Stream.Read may return fewer bytes than asked for. It stops early at
			/// end of stream.
			/// </summary>
			internal void ReadBytes(byte[] buffer, int offset, int count)
			{
				int read, total = 0;
				while (total < count && (read = _stream.Read(buffer, offset + total, count - total)) > 0)
					total += read;
				BitsRead += total << 3;
			}
		}

		/// <summary>
		/// _position is where the next byte goes, and the newest byte sits just before it, wrapping
		/// at Size.
		/// </summary>
		private sealed class OutputWindow
		{
			private byte[] _buffer;
			private int _position;
			internal int Size;
			internal long TotalWritten;

			internal OutputWindow(int size)
			{
				Size = size;
				_buffer = new byte[size];
			}

			internal void WriteByte(byte value)
			{
				_buffer[_position++] = value;
				if (_position >= Size)
				{
					_position = 0;
				}
				TotalWritten++;
			}

			internal void Write(byte[] data, int offset, int count)
			{
				TotalWritten += count;
				// Data of at least the window's size keeps only its last Size bytes, with the
				// oldest at index 0.
				if (count >= Size)
				{
					Array.Copy(data, offset + count - Size, _buffer, 0, Size);
					_position = 0;
					return;
				}
				// Splits a write across the end of the buffer. With Size 10, _position 8 and count
				// 5, two bytes go to 8–9, three go to 0–2, and _position becomes 3.
				if (_position + count > Size)
				{
					int tail = Size - _position;
					int head = _position + count - Size;
					Array.Copy(data, offset, _buffer, _position, tail);
					Array.Copy(data, offset + tail, _buffer, 0, head);
					_position = head;
					return;
				}
				Array.Copy(data, offset, _buffer, _position, count);
				_position += count;
				if (_position == Size)
				{
					_position = 0;
				}
			}

			/// <summary>
			/// Returns length bytes starting distance bytes back from _position. With Size 10,
			/// _position 3, distance 5 and length 4, it copies indexes 8–9 and then 0–1.
			/// </summary>
			internal byte[] Read(int distance, int length)
			{
				byte[] result = new byte[length];
				if (_position >= distance)
				{
					Array.Copy(_buffer, _position - distance, result, 0, length);
					return result;
				}
				int wrapped = distance - _position;
				if (wrapped >= length)
				{
					Array.Copy(_buffer, Size - wrapped, result, 0, length);
					return result;
				}
				Array.Copy(_buffer, Size - wrapped, result, 0, wrapped);
				Array.Copy(_buffer, 0, result, wrapped, length - wrapped);
				return result;
			}
		}
	}
}
