// Stand-in for a VikiPrint fiscal register: the tags (TLV) of the fiscal documents it keeps, encoded as the fiscal
// drive gives them to the driver (tag and length little-endian, text in cp866, sums in kopecks).
using System;
using System.Linq;
using System.Text;

namespace VikiPrintDevice
{
    internal static class Tlv
    {
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static byte[] Tag(int tag, byte[] value) =>
            BitConverter.GetBytes((ushort)tag).Concat(BitConverter.GetBytes((ushort)value.Length)).Concat(value).ToArray();

        public static byte[] String(int tag, string value) => Tag(tag, Encoding.GetEncoding(866).GetBytes(value ?? string.Empty));

        public static byte[] Int(int tag, int value) => Tag(tag, BitConverter.GetBytes(value));

        public static byte[] Byte(int tag, int value) => Tag(tag, new[] { (byte)value });

        public static byte[] Money(int tag, decimal value) => Tag(tag, BitConverter.GetBytes((ulong)Math.Round(value * 100)).Take(6).ToArray());

        public static byte[] Quantity(int tag, decimal value) => Tag(tag, BitConverter.GetBytes((double)value));

        /// <summary>Секунды от 2000 года; драйвер переводит их в местное время и вычитает час</summary>
        public static byte[] Time(int tag, DateTime value) => Tag(tag, BitConverter.GetBytes((uint)(value.AddHours(1).ToUniversalTime() - Epoch).TotalSeconds));

        public static byte[] Stlv(int tag, params byte[][] items) => Tag(tag, items.SelectMany(i => i).ToArray());
    }
}
