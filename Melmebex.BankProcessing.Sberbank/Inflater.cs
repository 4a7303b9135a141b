/*
 * Decompresses a stream of Huffman-coded blocks into plain bytes. Inflate pulls output in chunks
 * from an InflateState, which reads block headers and decodes literals and back-references through
 * a BitReader. Every produced byte is also pushed into a SlidingWindow, so later back-references
 * can copy from it. A back-reference that does not fit into the caller's buffer is kept as
 * pendingLength plus matchDistance and finished on the next Read call. Reads must therefore go
 * through one InflateState in order, and the BitReader must be the only consumer of the input
 * stream.
 */
using System;
using System.IO;

/// <summary>
/// Распаковщик сжатых данных.
/// </summary>
internal sealed class Inflater
{
    /// <summary>
    /// Распаковать входной поток в выходной.
    /// </summary>
    /// <param name="input">Поток сжатых данных</param>
    /// <param name="output">Поток для записи распакованных данных</param>
    public static void Inflate(Stream input, Stream output)
    {
        // The buffer size only sets how much is decoded per Read call; any positive size gives the
        // same output.
        byte[] buffer = new byte[81920];
        InflateState state = new InflateState(input);
        while (true)
        {
            // Read fills the whole buffer unless the final block ends first, so the loop ends on
            // the first zero after all blocks are consumed; OverflowException and
            // InvalidDataException from decoding reach the caller.
            int read = state.Read(buffer, 0, buffer.Length);
            if (read <= 0)
                break;
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Состояние распаковки потока.
    /// </summary>
    public sealed class InflateState
    {
        /// <summary>
        /// Входной битовый поток.
        /// </summary>
        private BitReader reader;

        /// <summary>
        /// Таблицы кодов текущего блока.
        /// </summary>
        private aq tables;

        /// <summary>
        /// Текущий блок последний в потоке.
        /// </summary>
        private bool isFinalBlock;

        /// <summary>
        /// Количество байт, оставшихся в несжатом блоке.
        /// </summary>
        private int storedRemaining;

        /// <summary>
        /// Позиция начала блока в битах.
        /// </summary>
        private long blockStart;

        /// <summary>
        /// Текущая позиция в битах.
        /// </summary>
        private long blockPosition;

        /// <summary>
        /// Достигнут конец входного потока.
        /// </summary>
        private bool isEndOfStream;

        /// <summary>
        /// Количество байт повторяющейся последовательности, ещё не записанных.
        /// </summary>
        private int pendingLength;

        /// <summary>
        /// Достигнут конец блока.
        /// </summary>
        private bool isEndOfBlock;

        /// <summary>
        /// Окно ранее распакованных данных.
        /// </summary>
        private SlidingWindow window = new SlidingWindow(32769);

        /// <summary>
        /// Тип текущего блока, -1 - блок не считан.
        /// </summary>
        private int blockType = -1;

        /// <summary>
        /// Смещение повторяющейся последовательности.
        /// </summary>
        private int matchDistance = -1;

        /// <summary>
        /// Инициализирует объект <see cref="InflateState"/>.
        /// </summary>
        /// <param name="stream">Поток сжатых данных</param>
        public InflateState(Stream stream)
        {
            reader = new BitReader(stream);
        }

        /// <summary>
        /// Чтение распакованных данных.
        /// </summary>
        /// <param name="buffer">Массив для сохранения данных</param>
        /// <param name="offset">Смещение в массиве</param>
        /// <param name="count">Максимальное количество байт для чтения</param>
        /// <returns>Количество считанных байт</returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            // Once the final block is exhausted isEndOfStream stays set, so every later call
            // returns 0 without touching the input.
            if (count == 0 || isEndOfStream)
                return 0;

            int total = 0;
            while (total < count)
            {
                // blockType is reset to -1 whenever the current block yields nothing, which makes
                // this loop read the next header before decoding continues.
                while (blockType < 0 && !isEndOfStream)
                    isEndOfStream = !ReadBlockHeader();

                if (isEndOfStream)
                    break;

                // A zero result means the current block has no more data for this call, so the
                // next pass of the outer loop reads a new header.
                int read = ReadBlock(buffer, offset + total, count - total);
                if (read > 0)
                    total += read;
                else
                    blockType = -1;
            }

            return total;
        }

        /// <summary>
        /// Чтение заголовка блока.
        /// </summary>
        /// <returns>false - блоков больше нет</returns>
        private bool ReadBlockHeader()
        {
            // The final-block flag is checked before any bits are read, so after the final block's
            // data is exhausted no bits beyond it are consumed.
            if (isFinalBlock)
                return false;

            blockStart = reader.BitPosition;
            // Header bits are read least significant first: one flag bit, then three bits of block
            // type.
            isFinalBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);

            // Type 5 holds raw bytes, type 2 uses a ready-made table set and type 1 reads its own
            // code lengths first.
            if (blockType == 5)
            {
                reader.AlignToByte();
                // The raw length starts at the next whole byte, so any unread bits left in the
                // current byte are dropped first.
                storedRemaining = reader.ReadBits(16) ^ 39943;
                tables = null;
                isEndOfBlock = true;
            }
            else if (blockType == 2)
            {
                storedRemaining = 0;
                tables = ak.ha;
                isEndOfBlock = false;
            }
            else if (blockType == 1)
            {
                HuffmanCode[] literalCodes, distanceCodes;
                ReadDynamicCodes(reader, out literalCodes, out distanceCodes);
                storedRemaining = 0;
                tables = ak.hg(literalCodes, distanceCodes);
                isEndOfBlock = false;
            }

            blockPosition = reader.BitPosition;
            return true;
        }

        /// <summary>
        /// Чтение данных текущего блока.
        /// </summary>
        /// <returns>Количество считанных байт</returns>
        private int ReadBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;

            // Raw blocks copy bytes straight from the input and return 0 once storedRemaining
            // reaches zero, which ends the block.
            if (blockType == 5)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    reader.ReadBytes(buffer, offset, length);
                    window.CopyFrom(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!isEndOfBlock)
            {
                // A back-reference cut short by the previous call is finished first, so output
                // order matches the compressed order.
                if (pendingLength > 0)
                    CopyPending(buffer, ref offset, ref count);

                if (count > 0)
                {
                    do
                    {
                        // Symbols below 256 are literal bytes, 256 closes the block and 257 to 285
                        // start a back-reference.
                        int symbol = DecodeSymbol(reader, tables.hy);
                        // After 256 the flag stays set, so the next call returns 0 and Read moves
                        // to the next header.
                        isEndOfBlock = symbol == 256;
                        if (isEndOfBlock)
                            break;

                        if (symbol < 256)
                        {
                            buffer[offset++] = (byte)symbol;
                            window.WriteByte((byte)symbol);
                            count--;
                            continue;
                        }

                        if (symbol <= 285)
                        {
                            int length = DecodeLength(reader, symbol);
                            matchDistance = DecodeDistance(reader, tables.hz);
                            // The distance must point into bytes that exist: at most the window
                            // size and at most the total already produced. For example, a distance
                            // of 5 after only 3 bytes throws.
                            if (matchDistance <= 0 || matchDistance > window.size || matchDistance > window.totalWritten)
                                throw new InvalidDataException("Invalid match distance.");
                            // CopyPending writes as much as count allows; whatever does not fit
                            // stays in pendingLength for the next call.
                            pendingLength = length;
                            CopyPending(buffer, ref offset, ref count);
                        }
                    } while (count > 0);
                }
            }

            blockPosition = reader.BitPosition;
            return offset - start;
        }

        /// <summary>
        /// Записать повторяющуюся последовательность.
        /// </summary>
        private void CopyPending(byte[] buffer, ref int offset, ref int count)
        {
            // The chunk is at most matchDistance bytes long, so it never reaches bytes that are
            // still being produced by this copy.
            int length = Math.Min(pendingLength, count);
            byte[] chunk = window.CopyMatch(matchDistance, Math.Min(length, matchDistance));
            count -= length;
            pendingLength -= length;

            // When the length exceeds the distance the run repeats with period matchDistance. With
            // distance 2, length 5 and a window ending in "ab", the chunk "ab" is written twice
            // and then "a", giving "ababa".
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                window.CopyFrom(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            // Each written piece also goes into the window, so a resumed copy on the next call
            // takes the latest matchDistance bytes and continues the same period.
            window.CopyFrom(chunk, 0, length);
        }

        /// <summary>
        /// Пропустить указанное количество распакованных байт.
        /// </summary>
        /// <param name="count">Количество байт</param>
        /// <returns>true - пропущено всё указанное количество</returns>
        public bool SkipBytes(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            // A short result from Read means the data ended, and the loop stops with count still
            // positive.
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            // It returns false when the data ends before the requested number of bytes is skipped.
            return count <= 0;
        }

        /// <summary>
        /// Дочитать поток до конца.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            // Decoded bytes are thrown away; only the input position and the window advance.
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Декодировать символ по дереву кодов.
        /// </summary>
        private static int DecodeSymbol(BitReader bits, ap node)
        {
            // The walk consumes one bit per step, choosing the branch by that bit, until the
            // node's stop flag is set.
            while (node != null && !node.hu)
            {
                node = bits.ReadBits(1) > 0 ? node.hx : node.hw;
            }
            return node.hv;
        }

        /// <summary>
        /// Декодировать длину повторяющейся последовательности.
        /// </summary>
        private static int DecodeLength(BitReader bits, int symbol)
        {
            int baseValue, extraBits;
            // The symbol gives a base length and a count of extra bits; those bits are read next
            // and added to the base.
            ak.hg(symbol, out baseValue, out extraBits);
            if (extraBits > 0)
                return baseValue + bits.ReadBits(extraBits);
            return baseValue;
        }

        /// <summary>
        /// Декодировать смещение повторяющейся последовательности.
        /// </summary>
        private static int DecodeDistance(BitReader bits, ap node)
        {
            // The decoded code indexes parallel base and extra-bit arrays, and the extra bits are
            // added to the base in the same way as for lengths.
            int code = DecodeSymbol(bits, node);
            int baseValue = ak.he[code];
            int extraBits = ak.hf[code];
            if (extraBits > 0)
                return baseValue + bits.ReadBits(extraBits);
            return baseValue;
        }

        /// <summary>
        /// Чтение кодов литералов и смещений блока.
        /// </summary>
        private void ReadDynamicCodes(BitReader bits, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            // The header counts are offsets: 5 bits plus 257 gives 257 to 288 literal codes, 5
            // bits plus 1 gives 1 to 32 distance codes, and 4 bits plus 4 gives 4 to 19
            // code-length codes.
            int literalCount = bits.ReadBits(5) + 257;
            int distanceCount = bits.ReadBits(5) + 1;
            int codeLengthCount = bits.ReadBits(4) + 4;
            int[] order = ak.hb;
            int[] codeLengthLengths = new int[19];

            // The i-th 3-bit value goes into slot order[i]; slots that are not read stay 0.
            for (int i = 0; i < codeLengthCount; i++)
                codeLengthLengths[order[i]] = bits.ReadBits(3);

            ap codeLengthTree = ak.ju(ak.hg(codeLengthLengths));
            // Literal and distance lengths are decoded as one sequence, so a repeat run may cross
            // from one set into the other.
            int[] lengths = ReadCodeLengths(bits, codeLengthTree, literalCount + distanceCount);

            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
                literalCodes[i].Bits = lengths[i];
            ak.hg(literalCodes);

            distanceCodes = new HuffmanCode[distanceCount];
            // Distance lengths follow the literal ones. For example, with 260 literal codes and 3
            // distance codes, entries 260 to 262 are used here.
            for (int i = 0; i < distanceCount; i++)
                distanceCodes[i].Bits = lengths[i + literalCount];
            ak.hg(distanceCodes);
        }

        /// <summary>
        /// Чтение длин кодов.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader bits, ap tree, int total)
        {
            int[] lengths = new int[total];
            for (int i = 0; i < total; i++)
            {
                int symbol = DecodeSymbol(bits, tree);
                // Symbols 0 to 15 are lengths themselves; 16 repeats the previous length 3 to 6
                // times; 17 and 18 leave runs of zeros of 3 to 10 and 11 to 138 entries.
                if (symbol < 16)
                {
                    lengths[i] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = bits.ReadBits(2) + 3;
                    // A repeat needs a previous entry and must not run past the total; either case
                    // throws.
                    if (i == 0 || i + repeat > total)
                        throw new InvalidDataException("Invalid code length repeat.");
                    for (int j = 0; j < repeat; j++)
                        lengths[i + j] = lengths[i - 1];
                    i += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int repeat = bits.ReadBits(3) + 3;
                    if (i + repeat > total)
                        throw new InvalidDataException("Invalid code length repeat.");
                    // The zeros come from the array's default values, so only the index moves. One
                    // is subtracted because the for loop adds the last step.
                    i += repeat - 1;
                }
                else if (symbol == 18)
                {
                    // For example, at i = 10 with seven zero bits, repeat is 11, entries 10 to 20
                    // stay zero and the next symbol fills entry 21.
                    int repeat = bits.ReadBits(7) + 11;
                    if (i + repeat > total)
                        throw new InvalidDataException("Invalid code length repeat.");
                    i += repeat - 1;
                }
            }
            return lengths;
        }
    }

    /// <summary>
    /// Побитовое чтение из потока.
    /// </summary>
    private sealed class BitReader
    {
        /// <summary>
        /// Буфер считанных бит.
        /// </summary>
        private uint bitBuffer;

        /// <summary>
        /// Количество использованных бит буфера.
        /// </summary>
        private int bitsConsumed;

        /// <summary>
        /// Количество загруженных бит буфера.
        /// </summary>
        private int bitsLoaded;

        /// <summary>
        /// Внутренний поток.
        /// </summary>
        private Stream stream;

        /// <summary>
        /// Позиция чтения в битах.
        /// </summary>
        internal long BitPosition;

        internal BitReader(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Считать указанное количество бит.
        /// </summary>
        internal int ReadBits(int count)
        {
            // BitPosition counts requested bits, including bits that come from bytes already
            // buffered.
            BitPosition += count;
            // need is the number of bits missing beyond those still unread. Each new byte is
            // placed above the loaded bits, so reads come out least significant bit first.
            for (int need = count - (bitsLoaded - bitsConsumed); need > 0; need -= 8)
            {
                // At end of input ReadByte returns -1, and the checked conversion throws
                // OverflowException, so truncated data raises an error instead of reading zero
                // bits.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitsLoaded;
                bitsLoaded += 8;
            }

            // For example, ReadBits(3) on an empty buffer loads one byte and returns its low 3
            // bits; a following ReadBits(5) loads nothing and returns bits 3 to 7.
            int result = (int)(bitBuffer >> bitsConsumed) & ((1 << count) - 1);
            bitsConsumed += count;

            // When every loaded bit is consumed the buffer is cleared, so the next read starts
            // from a fresh byte.
            if (bitsLoaded == bitsConsumed)
            {
                bitsLoaded = bitsConsumed = 0;
                bitBuffer = 0u;
                return result;
            }

            // Once a whole byte has been consumed the used bits are shifted out, which keeps bit
            // offsets small for the next load.
            if (bitsConsumed >= 8)
            {
                bitBuffer >>= bitsConsumed;
                bitsLoaded -= bitsConsumed;
                bitsConsumed = 0;
            }
            return result;
        }

        /// <summary>
        /// Выравнивание чтения по байту.
        /// </summary>
        internal void AlignToByte()
        {
            // Unread buffered bits are skipped and counted in BitPosition, so the next raw read
            // starts at the stream's current byte.
            if (bitsLoaded != bitsConsumed)
            {
                BitPosition += bitsLoaded - bitsConsumed;
            }
            bitsLoaded = bitsConsumed = 0;
            bitBuffer = 0u;
        }

        /// <summary>
        /// Считать байты напрямую из потока.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            int read, total = 0;
            while (total < count && (read = stream.Read(buffer, offset + total, count - total)) > 0)
                total += read;
            // Only the bytes actually read are counted, at eight bits each; a short stream simply
            // stops the loop.
            BitPosition += total << 3;
        }
    }

    /// <summary>
    /// Кольцевое окно распакованных данных.
    /// </summary>
    private sealed class SlidingWindow
    {
        /// <summary>
        /// Внутренний буфер.
        /// </summary>
        private byte[] buffer;

        /// <summary>
        /// Позиция записи.
        /// </summary>
        private int position;

        /// <summary>
        /// Размер окна.
        /// </summary>
        internal int size;

        /// <summary>
        /// Общее количество записанных байт.
        /// </summary>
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
            {
                position = 0;
            }
            totalWritten++;
        }

        internal void CopyFrom(byte[] source, int offset, int count)
        {
            // totalWritten is not bounded by the window size, which lets distance checks reject
            // references to data that was never produced.
            totalWritten += count;

            // Input at least as long as the window keeps only its last size bytes, stored from
            // index 0.
            if (count >= size)
            {
                Array.Copy(source, offset + count - size, buffer, 0, size);
                position = 0;
                return;
            }

            // Writes that pass the end wrap to the start. For example, with size 10, position 8
            // and count 5, two bytes go to 8 and 9, three to 0..2, and position becomes 3.
            if (position + count > size)
            {
                int first = size - position;
                int rest = position + count - size;
                Array.Copy(source, offset, buffer, position, first);
                Array.Copy(source, offset + first, buffer, 0, rest);
                position = rest;
                return;
            }

            Array.Copy(source, offset, buffer, position, count);
            position += count;
            if (position == size)
            {
                position = 0;
            }
        }

        internal byte[] CopyMatch(int distance, int length)
        {
            byte[] result = new byte[length];

            // The distance is counted back from the write position; when the bytes do not wrap
            // they are copied in one block.
            if (position >= distance)
            {
                Array.Copy(buffer, position - distance, result, 0, length);
                return result;
            }

            // tail bytes lie at the end of the buffer. For example, with size 10, position 3,
            // distance 5 and length 4, bytes 8 and 9 are copied, then 0 and 1.
            int tail = distance - position;
            if (tail >= length)
            {
                Array.Copy(buffer, size - tail, result, 0, length);
            }
            else
            {
                Array.Copy(buffer, size - tail, result, 0, tail);
                Array.Copy(buffer, 0, result, tail, length - tail);
            }
            return result;
        }
    }
}
