/*
 * Expands a stream of compressed blocks into plain bytes. Decompress pulls chunks from an Inflater
 * and writes them out. The Inflater reads each block header through a BitReader. It then either
 * copies a stored block as it is, or decodes Huffman symbols with code trees from DeflateEncoder:
 * a shared fixed set, or trees built from code lengths carried in the block. Literals and back
 * references go both to the caller's buffer and to a SlidingWindow that later references copy
 * from. Read can stop in the middle of a match; the unfinished length and distance stay in fields
 * and are completed at the start of the next call.
 */
using System;
using System.IO;

/// <summary>
/// Decompresses data produced by the matching encoder.
/// </summary>
internal sealed class DeflateDecoder
{
    /// <summary>
    /// Decompresses the whole input stream into the output stream.
    /// </summary>
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buffer = new byte[81920];
        Inflater inflater = new Inflater(input);
        while (true)
        {
            // Read returns 0 only after the final block is exhausted, which ends the loop. Each
            // chunk is written as soon as it is produced.
            int read = inflater.Read(buffer, 0, buffer.Length);
            if (read <= 0)
                break;
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Reads decompressed data block by block.
    /// </summary>
    public sealed class Inflater
    {
        private const int StoredBlock = 8;
        private const int FixedBlock = 3;
        private const int DynamicBlock = 4;
        /// <summary>
        /// The 16-bit stored-block length field is XORed with this mask to give the byte count.
        /// </summary>
        private const int StoredLengthMask = 0xB076;
        /// <summary>
        /// Symbols below 256 are literal bytes, 256 closes the block, and 257 up to MaxLengthSymbol
        /// start a back reference.
        /// </summary>
        private const int EndOfBlock = 256;
        private const int MaxLengthSymbol = 285;

        private BitReader reader;
        private CodeTrees trees;
        /// <summary>
        /// Set from the first header bit. Once it is true, the next header request returns false
        /// and Read reports the end.
        /// </summary>
        private bool isFinalBlock;
        private int storedRemaining;
        private long blockStartBits;
        private long blockEndBits;
        private bool finished;
        /// <summary>
        /// pendingLength and pendingDistance hold the rest of a back reference when the caller's
        /// buffer filled before the copy ended.
        /// </summary>
        private int pendingLength;
        /// <summary>
        /// True after the end-of-block symbol. Stored blocks set it at once, so the Huffman branch
        /// never runs for them.
        /// </summary>
        private bool blockDone;
        /// <summary>
        /// Keeps the last 32769 output bytes, which bounds how far back a reference may reach.
        /// </summary>
        private SlidingWindow window = new SlidingWindow(32769);
        /// <summary>
        /// -1 means no block is in progress, so Read must load the next header first.
        /// </summary>
        private int blockType = -1;
        private int pendingDistance = -1;

        public Inflater(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// Reads up to <paramref name="count"/> decompressed bytes.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            // An empty request, or a call after the end, returns 0 at once; callers loop until
            // they get 0.
            if (count == 0 || finished)
                return 0;

            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !finished)
                    finished = !ReadBlockHeader();
                if (finished)
                    break;

                // A block that yields nothing is exhausted, and resetting blockType makes the next
                // pass load a new header. Example: with count 10 and 4 bytes left in a stored
                // block, the first call adds 4, the second returns 0, and the rest comes from the
                // next block.
                int read = ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                    total += read;
                else
                    blockType = -1;
            }
            return total;
        }

        private bool ReadBlockHeader()
        {
            if (isFinalBlock)
                return false;

            blockStartBits = reader.bitsRead;
            isFinalBlock = reader.ReadBits(1) > 0;
            // The block type is a 4-bit field that is matched against StoredBlock, FixedBlock and
            // DynamicBlock.
            blockType = reader.ReadBits(4);

            if (blockType == StoredBlock)
            {
                // Stored data starts on a byte boundary, so the leftover bits of the current byte
                // are dropped before the length is read.
                reader.AlignToByte();
                int length = reader.ReadBits(16) ^ StoredLengthMask;
                storedRemaining = length;
                // Clearing trees and setting blockDone keeps ReadBlockData on the branch that
                // copies bytes as they are.
                trees = null;
                blockDone = true;
            }
            else if (blockType == FixedBlock)
            {
                storedRemaining = 0;
                trees = DeflateEncoder.FixedCodeTrees;
                blockDone = false;
            }
            else if (blockType == DynamicBlock)
            {
                HuffmanCode[] literalCodes, distanceCodes;
                ReadDynamicCodes(reader, out literalCodes, out distanceCodes);
                storedRemaining = 0;
                trees = DeflateEncoder.BuildCodeTrees(literalCodes, distanceCodes);
                blockDone = false;
            }

            blockEndBits = reader.bitsRead;
            return true;
        }

        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            // The result is offset minus this start, the number of bytes produced. A result of 0
            // tells Read that the block is finished.
            int start = offset;
            if (blockType == StoredBlock)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    // Stored bytes come straight from the stream and are also copied into the
                    // window, so later blocks can refer back to them.
                    reader.ReadBytes(buffer, offset, length);
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!blockDone)
            {
                if (trees == null)
                    throw new InvalidDataException("Unknown block type.");

                // A match cut short by the previous call is finished before any new symbol is
                // decoded.
                if (pendingLength > 0)
                    CopyMatch(buffer, ref offset, ref count);

                if (count > 0)
                {
                    // Decoding stops when the caller's space runs out or the end-of-block symbol
                    // arrives. A block that ends mid-call returns what it produced, and the next
                    // call returns 0.
                    do
                    {
                        int symbol = DecodeSymbol(reader, trees.LiteralTree);
                        blockDone = symbol == EndOfBlock;
                        if (blockDone)
                            break;

                        if (symbol < EndOfBlock)
                        {
                            buffer[offset++] = (byte)symbol;
                            window.WriteByte((byte)symbol);
                            count--;
                            continue;
                        }

                        if (symbol <= MaxLengthSymbol)
                        {
                            int length = ReadLength(reader, symbol);
                            int distance = DecodeDistance(reader, trees.DistanceTree);
                            // A distance must be at least 1 and may reach neither past the window
                            // size nor before the first byte ever written. For example, after 10
                            // output bytes a distance of 11 is rejected.
                            if (distance < 1 || distance > window.size || distance > window.totalWritten)
                                throw new InvalidDataException("Invalid back reference distance.");
                            pendingDistance = distance;
                            pendingLength = length;
                            CopyMatch(buffer, ref offset, ref count);
                        }
                    } while (count > 0);
                }
            }

            blockEndBits = reader.bitsRead;
            return offset - start;
        }

        /// <summary>
        /// Copies min(pendingLength, count) bytes and leaves the rest pending. Only min(length,
        /// distance) bytes are read back, because a match longer than its distance repeats its own
        /// output: distance 3 and length 7 read abc and write abc, abc, then a.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(pendingLength, count);
            byte[] data = window.ReadBack(pendingDistance, Math.Min(length, pendingDistance));
            // count and pendingLength drop by the full amount here; the copies below then fill
            // that space.
            count = count - length;
            pendingLength -= length;

            while (length > data.Length)
            {
                Array.Copy(data, 0, buffer, offset, data.Length);
                offset = offset + data.Length;
                length -= data.Length;
                // Each copied piece is also appended to the window, so the window keeps matching
                // the emitted output.
                window.Write(data, 0, data.Length);
            }

            Array.Copy(data, 0, buffer, offset, length);
            offset = offset + length;
            window.Write(data, 0, length);
        }

        /// <summary>
        /// Skips the specified number of decompressed bytes.
        /// </summary>
        public bool Skip(int count)
        {
            // Discards data in 1024-byte chunks. Returns false if the data ended before count
            // bytes were skipped, and true otherwise, including for a count of zero or less.
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }

        /// <summary>
        /// Reads and discards the rest of the data.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        private static int DecodeSymbol(BitReader reader, HuffmanNode node)
        {
            // A 1 bit goes right and a 0 bit goes left until a leaf is reached. A missing child
            // means the bits form no valid code.
            while (node != null && !node.IsLeaf)
                node = reader.ReadBits(1) > 0 ? node.Right : node.Left;
            if (node == null)
                throw new InvalidDataException("Invalid code.");
            return node.Symbol;
        }

        private static int ReadLength(BitReader reader, int symbol)
        {
            int baseLength, extraBits;
            // The length symbol gives a base length and a number of extra bits, whose value is
            // added to the base.
            DeflateEncoder.GetLengthInfo(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
                return baseLength + reader.ReadBits(extraBits);
            return baseLength;
        }

        private static int DecodeDistance(BitReader reader, HuffmanNode tree)
        {
            int code = DecodeSymbol(reader, tree);
            // The code must index both tables; the distance is the base plus the value of any
            // extra bits.
            if (code < 0 || code >= DeflateEncoder.DistanceBase.Length || code >= DeflateEncoder.DistanceExtraBits.Length)
                throw new InvalidDataException("Invalid distance code.");
            int baseDistance = DeflateEncoder.DistanceBase[code];
            int extraBits = DeflateEncoder.DistanceExtraBits[code];
            if (extraBits <= 0)
                return baseDistance;
            int extra = reader.ReadBits(extraBits);
            return baseDistance + extra;
        }

        private void ReadDynamicCodes(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            // The header counts come to 257–288 literal/length codes, 1–32 distance codes and 4–19
            // code-length codes.
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = DeflateEncoder.CodeLengthOrder;
            int[] codeLengthLengths = new int[19];
            // Each code-length code length takes 3 bits and they arrive in CodeLengthOrder;
            // entries that are not sent stay 0.
            for (int i = 0; i < codeLengthCount; i++)
                codeLengthLengths[order[i]] = reader.ReadBits(3);

            HuffmanNode codeLengthTree = DeflateEncoder.BuildTree(DeflateEncoder.CreateCodeNodes(codeLengthLengths));
            // Literal and distance lengths are read as one sequence, so a repeat code may run from
            // the literal part into the distance part.
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

            literalCodes = new HuffmanCode[literalCount];
            // Assigning through the array element changes the struct in place. The first
            // literalCount lengths go to literals and the rest to distances.
            for (int i = 0; i < literalCount; i++)
                literalCodes[i].Length = lengths[i];
            DeflateEncoder.AssignCanonicalCodes(literalCodes);

            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
                distanceCodes[i].Length = lengths[i + literalCount];
            DeflateEncoder.AssignCanonicalCodes(distanceCodes);
        }

        private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            for (int i = 0; i < count; i++)
            {
                int code = DecodeSymbol(reader, tree);
                // Codes 0–15 are the lengths themselves. Code 16 repeats the previous length 3–6
                // times, 17 gives 3–10 zeros and 18 gives 11–138 zeros.
                if (code < 16)
                {
                    lengths[i] = code;
                }
                else if (code == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    // A repeat needs an earlier length to copy and may not run past count.
                    if (i == 0 || i + repeat > count)
                        throw new InvalidDataException("Invalid code length repeat.");
                    for (int j = 0; j < repeat; j++)
                        lengths[i + j] = lengths[i - 1];
                    i += repeat - 1;
                }
                else if (code == 17)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    if (i + zeros > count)
                        throw new InvalidDataException("Invalid code length repeat.");
                    // The zeros need no writing, because a new int array already holds 0. The loop
                    // adds 1, so i advances by zeros - 1: at i 5, code 17 with extra value 2
                    // covers positions 5 to 9, and the next pass starts at 10.
                    i += zeros - 1;
                }
                else if (code == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    if (i + zeros > count)
                        throw new InvalidDataException("Invalid code length repeat.");
                    i += zeros - 1;
                }
            }
            return lengths;
        }
    }

    /// <summary>
    /// Reads bit fields from a stream, least significant bit first.
    /// </summary>
    private sealed class BitReader
    {
        /// <summary>
        /// buffer holds the loaded bits, position is the next unread bit in it, and available is
        /// how many bits it holds.
        /// </summary>
        private uint buffer;
        private int position;
        private int available;
        private Stream stream;
        internal long bitsRead;

        internal BitReader(Stream stream)
        {
            this.stream = stream;
        }

        internal int ReadBits(int count)
        {
            bitsRead += count;
            // Loads whole bytes until enough unread bits exist, placing each one above the bits
            // already held. At end of stream ReadByte gives -1, and the checked cast to uint
            // throws OverflowException.
            for (int needed = count - (available - position); needed > 0; needed -= 8)
            {
                buffer |= checked((uint)stream.ReadByte()) << available;
                available += 8;
            }

            // Example: buffer 10110 in binary, position 1 and count 3 give 1011 masked to 011,
            // which is 3.
            int result = (int)(buffer >> position) & ((1 << count) - 1);
            position += count;
            if (available == position)
            {
                available = position = 0;
                buffer = 0u;
                return result;
            }

            // Consumed bits are shifted out once position reaches 8. Between calls, position stays
            // below 8 and fewer than 8 unread bits remain, so reads of up to 16 bits fit the
            // 32-bit buffer.
            if (position >= 8)
            {
                buffer >>= position;
                available -= position;
                position = 0;
            }
            return result;
        }

        internal void AlignToByte()
        {
            // Drops the unread bits of the partly used byte and counts them as read, so the next
            // read starts at the next stream byte.
            if (available != position)
                bitsRead += available - position;
            available = position = 0;
            buffer = 0u;
        }

        /// <summary>
        /// Reads the stream directly and bypasses the bit buffer, so it must be called only when
        /// that buffer is empty, as it is after aligning and reading the 16-bit stored length.
        /// </summary>
        internal void ReadBytes(byte[] data, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                // Stream.Read may return fewer bytes than asked, hence the loop. A return of 0
                // means the data ended early.
                int read = stream.Read(data, offset + total, count - total);
                if (read <= 0)
                    throw new EndOfStreamException();
                total += read;
            }
            bitsRead += (long)total << 3;
        }
    }

    /// <summary>
    /// Keeps the most recently decompressed bytes for back references.
    /// </summary>
    private sealed class SlidingWindow
    {
        /// <summary>
        /// A circular buffer: position is the next write index, and totalWritten counts every byte
        /// ever written so that back references can be checked against output that exists.
        /// </summary>
        private byte[] buffer;
        private int position;
        internal int size;
        internal long totalWritten;

        internal SlidingWindow(int size)
        {
            this.size = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[position++] = value;
            if (position >= size)
                position = 0;
            totalWritten++;
        }

        internal void Write(byte[] data, int offset, int count)
        {
            totalWritten += count;
            // Only the last size bytes matter, so they are copied to the start and position goes
            // back to 0.
            if (count >= size)
            {
                Array.Copy(data, offset + count - size, buffer, 0, size);
                position = 0;
                return;
            }

            // Example: size 32769, position 32760 and count 20 put 9 bytes at the end and 11 at
            // the start, leaving position at 11.
            if (position + count > size)
            {
                int first = size - position;
                int rest = position + count - size;
                Array.Copy(data, offset, buffer, position, first);
                Array.Copy(data, offset + first, buffer, 0, rest);
                position = rest;
                return;
            }

            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position == size)
                position = 0;
        }

        internal byte[] ReadBack(int distance, int length)
        {
            byte[] result = new byte[length];
            if (position >= distance)
            {
                Array.Copy(buffer, position - distance, result, 0, length);
                return result;
            }

            // Part of the range lies at the end of the buffer. Example: position 5, distance 8 and
            // length 4 give tail 3, so three bytes come from the end and one from index 0.
            int tail = distance - position;
            if (tail >= length)
            {
                Array.Copy(buffer, size - tail, result, 0, length);
                return result;
            }

            Array.Copy(buffer, size - tail, result, 0, tail);
            Array.Copy(buffer, 0, result, tail, length - tail);
            return result;
        }
    }
}
