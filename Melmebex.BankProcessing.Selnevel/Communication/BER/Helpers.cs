/*
 * Provides the shared BER plumbing: byte-count and tag-bit checks, big-endian read and write
 * extensions over BinaryReader and BinaryWriter, and the decoding path from a byte range to a
 * Message. ReadTags runs a BerReader over the range and collects top-level BerTags, and their
 * constructors recurse back into ReadTags for containers. Message then flattens that tree into
 * AllTags for lookup. GetBerTagData and GetTagType map each eTag to a value type so tags can be
 * shown as typed values.
 */
using Melmebex.BankProcessing.Selnevel.Communication.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Melmebex.BankProcessing.Selnevel.Communication.BER
{
    static class Helper
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static int SizeOfValue(int v)
        {
            // Bytes needed for a positive value are floor(log2 v) / 8 + 1, so 255 gives 1, 256
            // gives 2 and 70000 gives 3; zero and negative values give 1.
            if (v > 0)
                return (int)(Math.Log(v) / Math.Log(2)) / 8 + 1;

            return 1;
        }
        public static int SizeOfArray(byte[] arr)
        {
            if (arr == null)
                return 0;

            return arr.Length;
        }
        public static bool IsTagCodeHasMore(byte b)
        {
            // BER marks a multi-byte tag code by setting all five low bits of its first byte.
            return (b & 0x1F) == 0x1F;
        }
        public static bool Has8Bit(byte b)
        {
            // A set top bit on a later tag byte means another code byte follows.
            return (b & 0x80) > 0;
        }

        internal static void ValidateArgs(byte[] arr, int start, int length)
        {
            int size = SizeOfArray(arr);
            if (length < 0)
                throw new ArgumentOutOfRangeException("length", "must be >= 0");

            if (start < 0)
                throw new ArgumentOutOfRangeException("start", "must be >= 0");

            // For a null or empty array only the sign checks apply.
            if (size > 0)
            {
                if (start >= size)
                    throw new ArgumentOutOfRangeException("start", "must be < arr.Length");

                if (start + length > size)
                    throw new ArgumentOutOfRangeException("start+length", "must be <= arr.Length");
            }
        }

        /// <summary>
        /// Visits indices from last to first, which turns BitConverter's little-endian byte order
        /// into big-endian order on the stream, and back again when reading.
        /// </summary>
        static void ForInvers(int start, int length, Action<int> act)
        {
            for (int i = start + length - 1; i >= start; i--)
                act.Invoke(i);
        }

        static void WriteInversPriv(BinaryWriter bw, byte[] arr, int start, int length)
        {
            if (bw == null)
                throw new ArgumentNullException("bw");

            ValidateArgs(arr, start, length);
            // Writing uses the same reversed traversal that ReadInversPriv uses for reading, so a
            // value written and then read with matching lengths round-trips.
            ForInvers(start, length, i => bw.Write(arr[i]));
        }

        static void ReadInversPriv(BinaryReader br, byte[] arr, int start, int length)
        {
            if (br == null)
                throw new ArgumentNullException("br");

            ValidateArgs(arr, start, length);
            ForInvers(start, length, i => arr[i] = br.ReadByte());
        }

        /// <summary>
        /// Each overload writes the full width of the value, most significant byte first on a
        /// little-endian host.
        /// </summary>
        public static void WriteInvers(this BinaryWriter bw, short v)
        {
            WriteInvers(bw, BitConverter.GetBytes(v));
        }

        public static void WriteInvers(this BinaryWriter bw, int v)
        {
            WriteInvers(bw, BitConverter.GetBytes(v));
        }
        
        public static void WriteInvers(this BinaryWriter bw, long v)
        {
            WriteInvers(bw, BitConverter.GetBytes(v));
        }
        
        public static void WriteInvers(this BinaryWriter bw, ushort v)
        {
            WriteInvers(bw, BitConverter.GetBytes(v));
        }

        public static void WriteInvers(this BinaryWriter bw, uint v)
        {
            WriteInvers(bw, BitConverter.GetBytes(v));
        }

        public static void WriteInvers(this BinaryWriter bw, ulong v)
        {
            WriteInvers(bw, BitConverter.GetBytes(v));
        }
        
        public static void WriteInvers(this BinaryWriter bw, byte[] arr)
        {
            if (arr == null)
                throw new ArgumentNullException("arr");

            WriteInversPriv(bw, arr, 0, arr.Length);
        }

        public static void WriteInvers(this BinaryWriter bw, byte[] arr, int start, int length)
        {
            WriteInversPriv(bw, arr, start, length);
        }

        /// <summary>
        /// The Read...Invers methods read length big-endian bytes into the low end of a zero-filled
        /// buffer. A shorter length therefore gets no sign extension: ReadInt32Invers with length 2
        /// on 0x01 0x00 gives 256.
        /// </summary>
        public static short ReadInt16Invers(this BinaryReader br, int length = 2)
        {
            return BitConverter.ToInt16(ReadInversArr(br, 2, length), 0);
        }

        public static int ReadInt32Invers(this BinaryReader br, int length = 4)
        {

            return BitConverter.ToInt32(ReadInversArr(br, 4, length), 0);
        }

        public static long ReadInt64Invers(this BinaryReader br, int length = 8)
        {
            return BitConverter.ToInt64(ReadInversArr(br, 8, length), 0);
        }

        public static ushort ReadUInt16Invers(this BinaryReader br, int length = 2)
        {
            return BitConverter.ToUInt16(ReadInversArr(br, 2, length), 0);
        }

        public static uint ReadUInt32Invers(this BinaryReader br, int length = 4)
        {
            return BitConverter.ToUInt32(ReadInversArr(br, 4, length), 0);
        }

        public static ulong ReadUInt64Invers(this BinaryReader br, int length = 8)
        {
            return BitConverter.ToUInt64(ReadInversArr(br, 8, length), 0);
        }

        public static void ReadInvers(this BinaryReader br, byte[] arr)
        {
            if (arr == null)
                throw new ArgumentNullException("arr");

            ReadInversPriv(br, arr, 0, arr.Length);
        }

        public static byte[] ReadInversArr(this BinaryReader br, int size, int length)
        {
            if (size < 0)
                throw new ArgumentOutOfRangeException("size", "must be >= 0");

            if (length < 0 || length > size)
                throw new ArgumentOutOfRangeException("length", "must be >= 0 and <= size");

            // The buffer is always size bytes long so that BitConverter can read a full value from
            // it.
            byte[] arr = new byte[size];
            ReadInversPriv(br, arr, 0, length);
            return arr;
        }

        public static void ReadInvers(this BinaryReader br, byte[] arr, int start, int length)
        {
            ReadInversPriv(br, arr, start, length);
        }

        public static byte XORArray(byte[] bytes)
        {
            // Returns the XOR of all bytes; an empty array throws at bytes[0], and a single byte
            // is returned as is.
            byte curr = bytes[0];
            for (int i = 1; i < bytes.Length; i++)
                curr = (byte)(curr ^ bytes[i]);
            return curr;
        }

        public static Message DecodeTags(byte[] data, int start, int length)
        {
            // Invalid or empty ranges return null instead of throwing.
            if (data == null) return null;
            if (start < 0 || start >= data.Length) return null;
            if (length < 1 || start + length > data.Length) return null;

            var tags = new Message(ReadTags(data, start, length));
            logger.Debug("Decoded tags:\r\n" + tags.ToString());
            return tags;
        }

        public static List<BerTag> ReadTags(byte[] data, int start, int length)
        {
            List<BerTag> tags = new List<BerTag>();
            // The stream is a view over the range, so position counts bytes from start, not from
            // the beginning of the array.
            using (MemoryStream ms = new MemoryStream(data, start, length))
            {
                BerReader br = new BerReader(ms);
                int position = 0;
                try
                {
                    // Each ReadTag returns the bytes it consumed (code, length and data), which
                    // moves position on to the next tag.
                    while (position < length)
                    {
                        BerTag tag;
                        int dataSize = br.ReadTag(out tag);
                        tags.Add(tag);
                        position += dataSize;
                    }
                }
                catch (Exception e)
                {
                    // A truncated or malformed tag ends the loop. The error is logged at Debug
                    // level and the tags read so far are returned, so callers get a partial list
                    // rather than an exception.
                    logger.Debug("Exception at position {2} out of expected {3} bytes {0}: {1}", e.Message, e.ToString(), position, length);
                }
            }

            return tags;
        }

        public static object GetBerTagData(this BerTag tag)
        {
            // Chooses a decoder by tag type; TLV, BIN and unknown codes fall to the default and
            // come back as raw bytes.
            switch (GetTagType(tag.Tag))
            {
                case eTagType.Byte:
                    return tag.AsByte;
                case eTagType.Short:
                    return tag.AsShort;
                case eTagType.Int:
                    return tag.AsInt;
                case eTagType.ASCII:
                    return tag.AsASCII;
                case eTagType.UTF8:
                    return tag.AsUTF8;
                case eTagType.BCD:
                    return tag.BytesData.DecodeBCD();
                case eTagType.Date:
                    return tag.BytesData.DecodeDate();
                case eTagType.Time:
                    return tag.BytesData.DecodeTime();
                case eTagType.Decimal:
                    // Sum is stored as BCD in hundredths: {0x01, 0x50} decodes to 150 and returns
                    // 1.50.
                    return (decimal)tag.BytesData.DecodeBCD() / 100;
                default:
                    return tag.BytesData;
            }
        }

        /// <summary>
        /// Codes not listed here map to Unknown, which GetBerTagData shows as raw bytes.
        /// </summary>
        private static eTagType GetTagType(eTag tag)
        {
            switch (tag)
            {
                case eTag.MainTag:
                case eTag.OperationData:
                case eTag.SlipTLV:
                    return eTagType.TLV;

                case eTag.PackageNo:
                case eTag.CommandClass:
                case eTag.ProgressStatus:
                case eTag.PrintCommandType:
                    return eTagType.Byte;

                case eTag.OperationCode:
                    return eTagType.Short;

                case eTag.ExpirationDate:
                case eTag.Currency:
                case eTag.MCC:
                    return eTagType.BCD;

                case eTag.EMVApplicationLabel:
                case eTag.AuthCode:
                case eTag.EMVAuthResponseCode:
                case eTag.OwnerName:
                case eTag.TerminalNumber:
                case eTag.RRN:
                case eTag.TransactionNumber:
                case eTag.HostResponseCode:
                case eTag.CardMask:
                case eTag.CardNumberSHA256:
                case eTag.CardData:
                case eTag.TerminalSerial:
                case eTag.MerchantID:
                    return eTagType.ASCII;

                case eTag.OperationDateOnTerminal:
                case eTag.OperationDateOnHost:
                    return eTagType.Date;
                case eTag.OperationTimeOnTerminal:
                case eTag.OperationTimeOnHost:
                    return eTagType.Time;

                case eTag.Sum:
                    return eTagType.Decimal;

                case eTag.SlipLine:
                    return eTagType.UTF8;

                case eTag.OperationResult:
                case eTag.ReceiptNumber:
                case eTag.FinalOperationResult:
                    return eTagType.Int;

                case eTag.EMVAID:
                case eTag.EMVTVR:
                    return eTagType.BIN;
            }

            return eTagType.Unknown;
        }
    }

    /// <summary>
    /// Holds the top-level tags of one decoded message, plus AllTags, a depth-first flattening in
    /// which each parent comes before its children, built once in the constructor.
    /// </summary>
    class Message
    {
        public readonly List<BerTag> Tags = new List<BerTag>();
        public List<BerTag> AllTags = new List<BerTag>();

        /// <summary>
        /// Leaves both lists empty.
        /// </summary>
        public Message()
        {

        }

        public Message(List<BerTag> tags)
        {
            // Replaces the initialized list. AllTags is filled only here, so tags added to Tags
            // later are not found by GetTag.
            Tags = tags;
            if (!Tags.Any()) return;

            foreach (var item in Tags)
            {
                GetAllTags(item);
            }
        }

        private void GetAllTags(BerTag tag)
        {
            AllTags.Add(tag);
            if (tag.InnerTags != null && tag.InnerTags.Any())
            {
                foreach (var item in tag.InnerTags)
                {
                    GetAllTags(item);
                }
            }
        }

        public override string ToString()
        {
            // An empty message prints as NULL.
            if (Tags.Count < 1) return "NULL";

            StringBuilder sb = new StringBuilder();
            sb.Append("<msg>");
            foreach (var t in Tags)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("  {0}", t);
                // Inner tags get the same two-space indent at every depth, so indentation does not
                // show nesting.
                ForeachInnerTags(t.InnerTags, sb);
            }
            sb.Append(Environment.NewLine);
            sb.Append("</msg>");
            return sb.ToString();
        }

        private void ForeachInnerTags(List<BerTag> tags, StringBuilder sb)
        {
            if (tags == null || !tags.Any()) return;
            foreach (var tag in tags)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("  {0}", tag);
                ForeachInnerTags(tag.InnerTags, sb);
            }
        }

        public BerTag GetTag(eTag tag)
        {
            // Searches the flattened tree, so nested tags are found too. With duplicates the first
            // in depth-first order wins, and null is returned when the tag is absent.
            return AllTags.FirstOrDefault(x => x.Tag == tag);
        }
    }
}
