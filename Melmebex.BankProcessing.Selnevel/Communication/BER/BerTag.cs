/*
 * Holds one BER tag: its numeric code, its raw value bytes, and the full encoding of code, length
 * and value ready to send. Every constructor builds that encoding at once through Encode. For the
 * container codes MainTag, OperationData and SlipTLV, the byte-array and single-byte constructors
 * also parse the value back into InnerTags through Helper.ReadTags. Nesting therefore works both
 * when decoding received data and when composing a tag from child tags. The As... properties
 * reinterpret the value bytes as text or numbers.
 */
using Melmebex.BankProcessing.Selnevel.Communication.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melmebex.BankProcessing.Selnevel.Communication.BER
{
    class BerTag
    {
        public int Code { get; private set; }
        public eTag Tag { get { return (eTag)Code; } }

        public byte[] BytesData { get; private set; }
        public byte[] TagBytes { get; private set; }
        /// <summary>
        /// Stays empty for non-container tags; Message walks it recursively.
        /// </summary>
        public List<BerTag> InnerTags { get; set; } = new List<BerTag>();

        public BerTag(int code, byte[] data)
        {
            Code = code;
            BytesData = data;
            bool isContainer =
                Tag == eTag.MainTag ||
                Tag == eTag.OperationData ||
                Tag == eTag.SlipTLV;

            byte[] codeBytes = System.BitConverter.GetBytes(code).ToList().ReverseWithTrimEnd((byte)0).ToArray();
            TagBytes = Encode(codeBytes, BytesData);

            // Containers whose whole encoding is three bytes or fewer are left without inner tags.
            if (isContainer && TagBytes.Length > 3)
            {
                InnerTags.AddRange(Helper.ReadTags(BytesData, 0, BytesData.Length));
            }
        }

        /// <summary>
        /// Контейнер из вложенных тегов
        /// </summary>
        public BerTag(int code, params BerTag[] innerTags)
            : this(code, innerTags.SelectMany(t => t.TagBytes).ToArray())
        {
        }

        /// <summary>
        /// Takes a single-byte value and otherwise works like the byte-array constructor.
        /// </summary>
        public BerTag(int code, byte data)
        {
            Code = code;
            BytesData = new byte[] { data };
            bool isContainer =
                Tag == eTag.MainTag ||
                Tag == eTag.OperationData ||
                Tag == eTag.SlipTLV;

            byte[] codeBytes = System.BitConverter.GetBytes(code).ToList().ReverseWithTrimEnd((byte)0).ToArray();
            TagBytes = Encode(codeBytes, BytesData);

            if (isContainer && TagBytes.Length > 3)
            {
                InnerTags.AddRange(Helper.ReadTags(BytesData, 0, BytesData.Length));
            }
        }

        /// <summary>
        /// Encodes the value as ASCII text; container codes are not parsed into inner tags here.
        /// </summary>
        public BerTag(int code, string data)
        {
            Code = code;
            BytesData = Encoding.ASCII.GetBytes(data);
            byte[] codeBytes = System.BitConverter.GetBytes(code).ToList().ReverseWithTrimEnd((byte)0).ToArray();
            TagBytes = Encode(codeBytes, BytesData);
        }

        /// <summary>
        /// Код тега, длина (BER: один байт до 127, иначе 0x80|n и n байт длины) и данные
        /// </summary>
        private static byte[] Encode(byte[] codeBytes, byte[] data)
        {
            using (var ms = new System.IO.MemoryStream())
            using (var bw = new System.IO.BinaryWriter(ms))
            {
                bw.Write(codeBytes);
                if (data.Length > 0x7F)
                {
                    // Works out how many length bytes are needed: 300 (0x012C) needs two, so 0x82
                    // 0x01 0x2C is written, most significant byte first.
                    int size = Helper.SizeOfValue(data.Length);
                    bw.Write((byte)(0x80 | size));
                    bw.WriteInvers(BitConverter.GetBytes(data.Length), 0, size);
                }
                else
                    bw.Write((byte)data.Length);
                bw.Write(data);
                bw.Flush();
                return ms.ToArray();
            }
        }

        public string AsASCII { get { return BytesData.Length == 0 ? string.Empty : Encoding.ASCII.GetString(BytesData); } }
        public string AsUTF8 { get { return BytesData.Length == 0 ? string.Empty : Encoding.UTF8.GetString(BytesData); } }

        public int AsInt
        {
            get
            {
                byte[] arr = new byte[4];
                // Reads up to four bytes as little-endian and zero-pads the rest, so {0x05} gives
                // 5.
                Array.Copy(BytesData, 0, arr, 0, BytesData.Length >= 4 ? 4 : BytesData.Length);
                return BitConverter.ToInt32(arr, 0);
            }
        }

        public uint AsShort
        {
            get
            {
                // Reads the first two bytes as a little-endian unsigned 16-bit value and returns
                // it widened to uint.
                byte[] arr = new byte[2];
                Array.Copy(BytesData, 0, arr, 0, BytesData.Length >= 2 ? 2 : BytesData.Length);
                return BitConverter.ToUInt16(arr, 0);
            }
        }
        public byte AsByte { get { return BytesData.Length == 0 ? (byte)0 : BytesData[0]; } }
        public decimal AsDecimal
        {
            get
            {
                decimal res;
                // The value is parsed as decimal text, not BCD; text that does not parse as an
                // integer yields zero with scale one (0.0).
                if (!decimal.TryParse(AsUTF8, System.Globalization.NumberStyles.Integer, null, out res))
                    return new decimal(0, 0, 0, false, 1);

                return res;
            }
        }
        
        public override string ToString()
        {
            object data = Helper.GetBerTagData(this);
            string dataString;
            byte[] dataAsArr = data as byte[];
            // Byte arrays print as hyphen-separated hex and a single byte as two hex digits; any
            // other typed value prints followed by the raw bytes.
            if (dataAsArr != null)
                dataString = BitConverter.ToString(dataAsArr);
            else if (data is byte)
                dataString = ((byte)data).ToString("X2");
            else
                dataString = string.Format("{0} [{1}]", data, BitConverter.ToString(BytesData));
            
            // The cast to byte prints only the low byte of a multi-byte code in hex.
            return string.Format("Tag: 0x{0:X2} ({1}): {2}", (byte)Tag, Tag, dataString);
        }
    }
}
