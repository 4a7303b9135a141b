/*
 * Supplies the tables and routines a deflate compressor needs. The static constructor fills the
 * length and distance base and extra-bit tables and deflate's fixed Huffman code, then builds
 * binary trees for that code. Symbol frequencies go through HuffmanLengths to get code lengths
 * capped at a bit limit. CreateCodeNodes turns those lengths into canonical codes, and BuildTree
 * turns the codes into a tree of HuffmanNode. RunLengthEncode packs a length list with repeat
 * codes 16, 17 and 18. GetLengthCode and GetDistanceCode map match values to a symbol plus extra
 * bits.
 */
using System;
using System.Linq;

internal sealed class DeflateEncoder
{
    /// <summary>
    /// Indexed by literal/length symbol 0–287; each entry's Symbol holds the fixed code's bits and
    /// its Length the bit count.
    /// </summary>
    internal static cu[] FixedLiteralCodes;
    /// <summary>
    /// Every distance symbol 0–31 gets a 5-bit code equal to its own number.
    /// </summary>
    internal static cu[] FixedDistanceCodes;
    internal static CodeTrees FixedCodeTrees;
    /// <summary>
    /// Order in which deflate stores the lengths of the code-length alphabet.
    /// </summary>
    internal static readonly int[] CodeLengthOrder;
    /// <summary>
    /// Smallest match length for each length symbol 257–285, indexed by symbol minus 257; 258 has
    /// its own symbol with no extra bits.
    /// </summary>
    internal static readonly int[] LengthBase;
    internal static readonly int[] LengthExtraBits;
    internal static readonly int[] DistanceBase;
    internal static readonly int[] DistanceExtraBits;

    static DeflateEncoder()
    {
        FixedLiteralCodes = new cu[288];
        FixedDistanceCodes = new cu[32];

        CodeLengthOrder = new int[] { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        LengthBase = new int[]
        {
            3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31,
            35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258
        };

        // Indices 0–7 and 28 keep 0 extra bits; from index 8 the count rises by one every four
        // entries, so 8–11 get 1 and 24–27 get 5.
        LengthExtraBits = new int[29];
        int lengthExtra = 0;
        for (int i = 8; i < 28; i++)
        {
            if (i % 4 == 0)
            {
                lengthExtra++;
            }
            LengthExtraBits[i] = lengthExtra;
        }

        DistanceBase = new int[]
        {
            1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193,
            257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577
        };

        // Indices 0–3 keep 0; from index 4 the count rises by one every two entries, ending at 13
        // for indices 28 and 29.
        DistanceExtraBits = new int[30];
        int distanceExtra = 0;
        for (int i = 4; i < 30; i++)
        {
            if (i % 2 == 0)
            {
                distanceExtra++;
            }
            DistanceExtraBits[i] = distanceExtra;
        }

        // Deflate's fixed code: 0–143 take 8-bit codes from 48, 144–255 take 9-bit codes from 400,
        // 256–279 take 7-bit codes from 0, and 280–287 take 8-bit codes from 192. These are the
        // canonical codes for those lengths.
        for (int i = 0; i <= 143; i++)
        {
            FixedLiteralCodes[i].Symbol = 48 + i;
            FixedLiteralCodes[i].Length = 8;
        }
        for (int i = 144; i <= 255; i++)
        {
            FixedLiteralCodes[i].Symbol = 400 + i - 144;
            FixedLiteralCodes[i].Length = 9;
        }
        for (int i = 256; i <= 279; i++)
        {
            FixedLiteralCodes[i].Symbol = i - 256;
            FixedLiteralCodes[i].Length = 7;
        }
        for (int i = 280; i <= 287; i++)
        {
            FixedLiteralCodes[i].Symbol = 192 + i - 280;
            FixedLiteralCodes[i].Length = 8;
        }
        for (int i = 0; i <= 31; i++)
        {
            FixedDistanceCodes[i].Symbol = i;
            FixedDistanceCodes[i].Length = 5;
        }

        // Must come after the tables above are filled, since BuildTree reads each entry's Symbol
        // and Length.
        FixedCodeTrees = BuildCodeTrees(FixedLiteralCodes, FixedDistanceCodes);
    }

    /// <summary>
    /// Sums values[i]*weights[i] over the length of values, so weights must be at least as long.
    /// </summary>
    internal static int DotProduct(int[] values, int[] weights)
    {
        int result = 0;
        for (int i = 0; i < values.Length; i++)
        {
            result += values[i] * weights[i];
        }
        return result;
    }

    /// <summary>
    /// Counts the Huffman-code bits the fixed code would spend on these symbol counts, leaving out
    /// extra bits. Arrays longer than 288 or 32 entries run past the tables.
    /// </summary>
    internal static int FixedCodeCost(int[] literalFrequencies, int[] distanceFrequencies)
    {
        int result = 0;
        for (int i = 0; i < literalFrequencies.Length; i++)
        {
            result += literalFrequencies[i] * FixedLiteralCodes[i].Length;
        }
        for (int i = 0; i < distanceFrequencies.Length; i++)
        {
            result += distanceFrequencies[i] * FixedDistanceCodes[i].Length;
        }
        return result;
    }

    /// <summary>
    /// Wraps each length in a fresh entry and gives it its canonical code; a length of 0 leaves the
    /// entry's Symbol at 0 and the symbol unused.
    /// </summary>
    internal static cu[] CreateCodeNodes(int[] lengths)
    {
        cu[] codes = new cu[lengths.Length];
        for (int i = 0; i < lengths.Length; i++)
        {
            codes[i].Length = lengths[i];
        }
        AssignCanonicalCodes(codes);
        return codes;
    }

    /// <summary>
    /// Canonical coding: codes of one length are consecutive and follow symbol order, and each
    /// length's first code continues from the shorter lengths shifted left one bit. The array must
    /// not be empty. Example, lengths {2,1,3,3}: nextCode becomes 0, 2 and 6 for lengths 1, 2 and
    /// 3, so the symbols get 10, 0, 110 and 111.
    /// </summary>
    internal static void AssignCanonicalCodes(cu[] codes)
    {
        int maxLength = codes[0].Length;
        for (int i = 1; i < codes.Length; i++)
        {
            if (maxLength < codes[i].Length)
            {
                maxLength = codes[i].Length;
            }
        }

        int[] lengthCounts = new int[maxLength + 1];
        for (int i = 0; i < codes.Length; i++)
        {
            lengthCounts[codes[i].Length]++;
        }

        int[] nextCode = new int[maxLength + 1];
        int code = 0;
        // Unused symbols were counted at length 0; clearing that count keeps them from pushing up
        // the first codes.
        lengthCounts[0] = 0;
        for (int bits = 1; bits <= maxLength; bits++)
        {
            // Addition binds tighter than the shift, so this is (code + count at the previous
            // length) << 1.
            code = code + lengthCounts[bits - 1] << 1;
            nextCode[bits] = code;
        }

        for (int i = 0; i < codes.Length; i++)
        {
            int length = codes[i].Length;
            if (length != 0)
            {
                codes[i].Symbol = nextCode[length];
                nextCode[length]++;
            }
        }
    }

    internal static CodeTrees BuildCodeTrees(cu[] literalCodes, cu[] distanceCodes)
    {
        return new CodeTrees { LiteralTree = BuildTree(literalCodes), DistanceTree = BuildTree(distanceCodes) };
    }

    /// <summary>
    /// Only symbols with a nonzero length enter the tree; each keeps its index as the leaf symbol,
    /// so the index must fit in a ushort.
    /// </summary>
    internal static HuffmanNode BuildTree(cu[] codes)
    {
        SymbolEntry[] entries = new SymbolEntry[codes.Length];
        int count = 0;
        for (int i = 0; i < codes.Length; i++)
        {
            if (codes[i].Length > 0)
            {
                SymbolEntry entry = default(SymbolEntry);
                entry.Node = codes[i];
                entry.Code = (ushort)i;
                entries[count++] = entry;
            }
        }
        return BuildSubtree(entries, count, 0, 0);
    }

    /// <summary>
    /// Builds the node reached by reading depth bits equal to prefix. An entry whose whole code is
    /// exactly that prefix makes this node a leaf. The rest are split by their next bit, read from
    /// the high end of the code: 0 goes Left and 1 goes Right. Children are made only for non-empty
    /// sides, so an incomplete code leaves null links.
    /// </summary>
    private static HuffmanNode BuildSubtree(SymbolEntry[] entries, int count, int prefix, int depth)
    {
        SymbolEntry[] leftEntries = new SymbolEntry[count];
        SymbolEntry[] rightEntries = new SymbolEntry[count];
        HuffmanNode node = new HuffmanNode();
        node.IsLeaf = false;
        int rightCount = 0;
        int leftCount = 0;

        for (int i = 0; i < count; i++)
        {
            SymbolEntry entry = entries[i];
            if (entry.Node.Length == depth && entry.Node.Symbol == prefix)
            {
                node.IsLeaf = true;
                node.Symbol = entry.Code;
                continue;
            }

            // (Symbol >> (Length - depth - 1)) & 1 picks the bit after the first depth bits; for
            // example, code 110 of length 3 at depth 1 gives 1, so it goes right.
            if ((entry.Node.Symbol >> entry.Node.Length - depth - 1 & 1) != 0)
            {
                rightEntries[rightCount++] = entry;
            }
            else
            {
                leftEntries[leftCount++] = entry;
            }
        }

        // A matched leaf ends the descent, so no other entries left at this node are placed.
        if (!node.IsLeaf)
        {
            if (leftCount > 0)
            {
                node.Left = BuildSubtree(leftEntries, leftCount, prefix << 1, depth + 1);
            }
            if (rightCount > 0)
            {
                node.Right = BuildSubtree(rightEntries, rightCount, prefix << 1 | 1, depth + 1);
            }
        }
        return node;
    }

    /// <summary>
    /// code must be a length symbol 257–285; others fall outside the tables.
    /// </summary>
    internal static void GetLengthInfo(int code, out int baseLength, out int extraBits)
    {
        baseLength = LengthBase[code - 257];
        extraBits = LengthExtraBits[code - 257];
    }

    /// <summary>
    /// Picks the largest base not above length. An exact hit uses its index; otherwise ~index is
    /// the insertion point and one less is the bucket. Example: 20 is not found and inserts at 13
    /// (base 23), so index 12, base 19, code 269, extraValue 1 with 2 extra bits. Lengths below 3
    /// give index -1 and throw.
    /// </summary>
    internal static void GetLengthCode(int length, out int code, out int extraValue, out int extraBits)
    {
        int index = Array.BinarySearch<int>(LengthBase, length);
        if (index < 0)
        {
            index = ~index - 1;
        }
        code = index + 257;
        extraValue = length - LengthBase[index];
        extraBits = LengthExtraBits[index];
    }

    /// <summary>
    /// Runs the same search over the distance bases, with the code equal to the index. Example: 100
    /// falls between 97 and 129, giving code 13, extraValue 3 and 5 extra bits. Distances below 1
    /// give index -1.
    /// </summary>
    internal static void GetDistanceCode(int distance, out int code, out int extraValue, out int extraBits)
    {
        int index = Array.BinarySearch<int>(DistanceBase, distance);
        if (index < 0)
        {
            index = ~index - 1;
        }
        code = index;
        extraValue = distance - DistanceBase[index];
        extraBits = DistanceExtraBits[index];
    }

    internal static int[] BuildCodeLengths(int[] frequencies, int maxBits)
    {
        return HuffmanLengths.LimitedCodeLengths(frequencies, maxBits);
    }

    /// <summary>
    /// 15 is deflate's longest allowed literal/length and distance code.
    /// </summary>
    internal static int[] BuildDefaultCodeLengths(int[] frequencies)
    {
        return HuffmanLengths.LimitedCodeLengths(frequencies, 15);
    }

    /// <summary>
    /// Extra bits after a code-length symbol: 16 repeats the previous length 3–6 times, 17 writes
    /// 3–10 zeros and 18 writes 11–138 zeros; plain lengths carry none.
    /// </summary>
    internal static int GetRepeatExtraBits(int code)
    {
        switch (code)
        {
            case 16:
                return 2;
            case 17:
                return 3;
            case 18:
                return 7;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Encodes count lengths starting at offset into the code-length alphabet. Each 16, 17 or 18 is
    /// followed by a separate element holding its extra value, so readers must take those two
    /// together. Example: {5,5,5,5,5,0,0} becomes 5, 16, 1, 0, 0.
    /// </summary>
    internal static int[] RunLengthEncode(int[] lengths, int offset, int count)
    {
        IntBuffer result = new IntBuffer();
        int position = 0;
        while (position < count)
        {
            if (lengths[offset + position] == 0)
            {
                int run = 0;
                do
                {
                    run++;
                }
                while (position + run < count && run < 138 && lengths[offset + position + run] == 0);

                // One or two zeros are written as plain 0 codes, since a repeat needs at least
                // three.
                if (run < 3)
                {
                    if (run >= 1)
                    {
                        result.Add(0);
                    }
                    if (run >= 2)
                    {
                        result.Add(0);
                    }
                }
                else if (run < 11)
                {
                    result.Add(17);
                    result.Add(run - 3);
                }
                else
                {
                    result.Add(18);
                    result.Add(run - 11);
                }
                position += run;
            }
            else
            {
                int value = lengths[offset + position++];
                result.Add(value);
                int repeat = 0;
                // Counts up to 6 copies after the emitted value, the most one 16 can repeat; fewer
                // than 3 are left for later passes to emit one by one.
                while (position + repeat < count && repeat < 6 && lengths[offset + position + repeat] == value)
                {
                    repeat++;
                }
                if (repeat >= 3)
                {
                    result.Add(16);
                    result.Add(repeat - 3);
                    position += repeat;
                }
            }
        }
        return result.ToArray();
    }

    private sealed class HuffmanLengths
    {
        /// <summary>
        /// Sorts frequencies ascending while carrying their symbol indices along, drops zero
        /// counts, computes lengths for the rest and writes each one back at its original index;
        /// unused symbols get 0. A lone used symbol gets length 1, since a code needs at least one
        /// bit.
        /// </summary>
        internal static int[] LimitedCodeLengths(int[] frequencies, int maxBits)
        {
            int[] indices = new int[frequencies.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = i;
            }

            int[] sorted = new int[frequencies.Length];
            Array.Copy(frequencies, sorted, frequencies.Length);
            Array.Sort<int, int>(sorted, indices);

            int start = 0;
            while (start < sorted.Length && sorted[start] == 0)
            {
                start++;
            }

            int[] nonZero = new int[sorted.Length - start];
            Array.Copy(sorted, start, nonZero, 0, nonZero.Length);

            int[] lengths;
            if (nonZero.Length == 0)
            {
                lengths = new int[0];
            }
            else if (nonZero.Length == 1)
            {
                lengths = new int[] { 1 };
            }
            else
            {
                lengths = PackageMerge(nonZero, maxBits);
            }

            int[] result = new int[frequencies.Length];
            for (int i = 0; i < lengths.Length; i++)
            {
                result[indices[i + start]] = lengths[i];
            }
            return result;
        }

        /// <summary>
        /// Package-merge over ascending weights. levels[0] holds the weights, and each higher level
        /// merges the weights with pairs summed from the level below. Reading back from the top,
        /// the first 2n−2 items are taken. Each weight taken at a level adds one bit to its length,
        /// and the packages taken set how many pairs to read on the level below. Example: weights
        /// {1,1,2,4} with maxBits 3 give lengths 3,3,2,1.
        /// </summary>
        private static int[] PackageMerge(int[] weights, int maxBits)
        {
            int symbolCount = weights.Length;
            int[][] levels = new int[maxBits][];
            levels[0] = weights;

            // An odd last item has no partner and is left out of the pairs.
            int[] packages = new int[weights.Length / 2];
            for (int i = 0; i < packages.Length; i++)
            {
                packages[i] = weights[i * 2] + weights[i * 2 + 1];
            }

            for (int level = 1; level < maxBits; level++)
            {
                int[] merged = Merge(packages, weights);
                levels[level] = merged;
                packages = new int[merged.Length / 2];
                for (int i = 0; i < packages.Length; i++)
                {
                    packages[i] = merged[i * 2] + merged[i * 2 + 1];
                }
            }

            int[] lengths = new int[symbolCount];
            int take = symbolCount - 1;
            for (int level = maxBits - 1; level >= 0; level--)
            {
                int[] row = levels[level];
                int packagesUsed = 0;
                int symbol = 0;
                for (int i = 0; i < take * 2; i++)
                {
                    // Weights and packages of equal value are told apart by order: Merge puts the
                    // weight first on a tie, and weights appear in the row in the same order as in
                    // the array.
                    if (symbol < weights.Length && weights[symbol] == row[i])
                    {
                        lengths[symbol]++;
                        symbol++;
                    }
                    else
                    {
                        packagesUsed++;
                    }
                }
                take = packagesUsed;
            }
            return lengths;
        }

        /// <summary>
        /// Two-way merge of ascending arrays; on equal values the item from second goes first.
        /// </summary>
        private static int[] Merge(int[] first, int[] second)
        {
            int[] result = new int[first.Length + second.Length];
            int i = 0;
            int j = 0;
            int k = 0;
            while (i < first.Length && j < second.Length)
            {
                if (first[i] < second[j])
                {
                    result[k++] = first[i++];
                }
                else
                {
                    result[k++] = second[j++];
                }
            }
            while (i < first.Length)
            {
                result[k++] = first[i++];
            }
            while (j < second.Length)
            {
                result[k++] = second[j++];
            }
            return result;
        }
    }

    /// <summary>
    /// Pairs a code entry with its symbol index while the tree is split up.
    /// </summary>
    private struct SymbolEntry
    {
        internal cu Node;

        internal ushort Code;
    }
}
