/*
 * Converts numbers, dates and times to and from packed BCD, two decimal digits per byte with the
 * high nibble first, and renders such bytes as hex digit strings. Encoding collects digits on a
 * stack so the most significant digit comes out first. DecodeBCD multiplies its total by 100 for
 * each byte. DecodeDate and DecodeTime split that number into two-digit fields and return
 * DateTime.MinValue when a field is out of range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melmebex.BankProcessing.Selnevel.Communication.BER
{
    static class BCD
    {
        public static byte[] AsBCD(this long value, int length = 0)
        {
            // Digits go in least significant first, so they pop out most significant first.
            Stack<byte> stack = new Stack<byte>();
            for (long intermVal = value; intermVal > 0; intermVal /= 10)
            {
                byte lastOct = (byte)(intermVal % 10);
                stack.Push(lastOct);
            }

            // Zero and negative values yield no digits and return a single zero byte.
            if (stack.Count < 1)
                return new byte[1];

            // An odd digit count gets a leading zero nibble: 123 pops as 0,1 then 2,3, giving
            // {0x01, 0x23}.
            if (stack.Count % 2 != 0)
                stack.Push(0);

            byte[] res = new byte[stack.Count / 2];
            for (int i = 0; i < res.Length; i++)
            {
                byte a4 = stack.Pop();
                byte a0 = stack.Pop();
                res[i] = (byte)(((a4 & 0xf) << 4) | (a0 & 0xf));
            }

            return res.AppendDummyBytes(0, length);
        }

        public static byte[] AsBCD(this int value, int length = 0)
        {
            return AsBCD((long)value).AppendDummyBytes(0, length);
        }

        public static byte[] AsBCD(this ushort value, int length = 0)
        {
            return AsBCD((long)value).AppendDummyBytes(0, length);
        }

        /// <summary>
        /// Reads up to eight bytes as plain little-endian binary, not BCD: {0x01, 0x02} gives 513.
        /// </summary>
        public static long DecodeAsLong(this byte[] value)
        {
            long result = 0;
            int length = value.Length > 8 ? 8 : value.Length;
            for (int i = 0; i < length; i++)
            {
                result |= (long)value[i] << (8 * i);
            }

            return result;
        }

        public static long DecodeBCD(this byte[] value)
        {
            long result = 0;
            foreach (var a in value)
            {
                // Each byte adds two decimal digits, so {0x12, 0x34} gives 1234.
                result *= 100;
                result += (a >> 4) * 10;
                result += a & 0xf;
            }

            return result;
        }

        public static byte[] AsBCD(this DateTime value)
        {
            long val0 =
                value.Year * 10000 +
                value.Month * 100 +
                value.Day;
            long val1 =
                value.Hour * 10000 +
                value.Minute * 100 +
                value.Second;
            // Packs the value as the 14-digit number yyyyMMddHHmmss, which takes seven bytes.
            return (val0 * 1000000 + val1).AsBCD();
        }

        public static DateTime DecodeDate(this byte[] value)
        {
            long v = DecodeBCD(value);
            // The last four digits give month and day and all higher digits give the year, so both
            // yyMMdd and yyyyMMdd decode.
            int year = (int)(v / 10000);
            int month = (int)(v % 10000) / 100;
            int day = (int)(v % 100);
            if (year < 1 || month < 1 || month > 12 || day < 1 || day > 31)
                return DateTime.MinValue;

            // The day is checked only against 1..31, so a day past the end of its month reaches
            // the DateTime constructor, which throws.
            if (year < 100) year += 2000;
            return new DateTime(year, month, day);
        }

        public static DateTime DecodeTime(this byte[] value)
        {
            long v = DecodeBCD(value);
            int hour = (int)(v / 10000);
            int min = (int)(v % 10000) / 100;
            int sec = (int)(v % 100);
            if (hour < 0 || hour > 23 || min < 0 || min > 59 || sec < 0 || sec > 59)
                return DateTime.MinValue;

            return new DateTime(1, 1, 1, hour, min, sec);
        }

        public static string DecodeString(this byte[] value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var b in value)
            {
                sb.AppendFormat("{0:X2}", b);
            }

            return sb.ToString();
        }

        public static string DecodeMaskedCard(this byte[] value)
        {
            // Nibbles A to F are not decimal digits and are shown as asterisks.
            return DecodeString(value)
                .Replace("A", "*")
                .Replace("B", "*")
                .Replace("C", "*")
                .Replace("D", "*")
                .Replace("E", "*")
                .Replace("F", "*");
        }
    }
}
