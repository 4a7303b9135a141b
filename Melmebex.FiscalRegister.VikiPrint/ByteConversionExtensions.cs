/*
 * Converts values to and from the ASCII text used in a fiscal register's messages: hex checksums
 * and hex-digit fields, fixed-format decimals, dates and integers. It also packs BitArray slices
 * into integers, escapes control characters and maps taxation flags onto a NotifyFlags bit mask.
 * The methods are independent extension helpers with no shared state; the Try methods report
 * failure through their bool result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Globalization;
using Melmebex.Core.Helpers;
using Melmebex.Core.Enums.Devices.FiscalRegister;

internal static class ByteConversionExtensions
{
    internal static byte[] XorChecksumBytes(this byte[] message)
    {
        if (message.Length < 3)
        {
            return new byte[0];
        }

        // XOR starts from the second byte, so message[0] never enters the checksum. Example:
        // {0x02, 0x31, 0x32} gives 0x31 ^ 0x32 = 0x03, formatted as "03".
        int num = (int)message[1];
        for (int index = 2; index < message.Length; ++index)
        {
            num = num ^ (int)message[index];
        }

        // The result stays within 0..255, so "x2" always yields exactly two lowercase hex
        // characters.
        string @string = num.ToString("x2");
        return Encoding.GetEncoding("ASCII").GetBytes(@string);
    }

    internal static bool TryReadByte(this byte[] responseArray, out byte value, int position = 0)
    {
        bool success = false;
        value = (byte)0;

        // Only the total length is checked, not position; a position too close to the end makes
        // GetString throw, which the catch turns into false.
        if (responseArray.Length < 2)
        {
            return false;
        }

        try
        {
            string hexString = Encoding.GetEncoding("ASCII").GetString(responseArray, position, 2);

            // Two characters are parsed as hex, so "1F" gives 31; non-hex text throws and yields
            // false.
            int res = Convert.ToInt32(hexString, 16);
            value = (byte)res;
            success = true;
        }
        catch (Exception)
        {
            success = false;
        }

        return success;
    }

    internal static bool TryReadByteAsUInt(this byte key, out uint value)
    {
        bool success = false;

        value = (uint)0;
        try
        {
            Encoding enc = Encoding.GetEncoding("ASCII");
            byte[] numeralsArray = new byte[1];
            numeralsArray[0] = key;

            // The single byte is read as one hex digit character, so 'A' gives 10 and a non-hex
            // character yields false.
            string hexString = enc.GetString(numeralsArray, 0, 1);

            int res = Convert.ToInt32(hexString, 16);
            value = (byte)res;
            success = true;
        }
        catch (Exception)
        {
            success = false;
        }

        return success;
    }

    internal static bool TryReadUInt(this byte[] responseArray, out uint value, int position = 0)
    {
        bool success = false;

        value = (uint)0;
        if (responseArray.Length < 2)
        {
            return false;
        }

        try
        {
            string hexString = Encoding.GetEncoding("ASCII").GetString(responseArray, position, 2);

            // Same two-character hex read as TryReadByte, but the value is kept as a uint.
            value = Convert.ToUInt32(hexString, 16);
            success = true;
        }
        catch (Exception)
        {
            success = false;
        }

        return success;
    }

    internal static bool TryReadDecimal(this byte[] responseArray, out decimal value, int position = 0)
    {
        bool success = false;
        value = default(decimal);

        if (responseArray.Length < 2)
        {
            return false;
        }

        try
        {
            // The length is Length - 3 whatever position is; with position 0 the last three bytes
            // are left out of the parsed text.
            string hexString = Encoding.GetEncoding("ASCII").GetString(responseArray, position, responseArray.Length - 3);

            value = decimal.Parse(hexString, CultureInfo.InvariantCulture);
            success = true;
        }
        catch (Exception)
        {
            success = false;
        }

        return success;
    }

    internal static byte[] DecimalToBytes(this decimal price, int digits = 2)
    {
        try
        {
            // InvariantCulture keeps '.' as the separator; 12.5 with digits 2 becomes "12.50", and
            // any format failure returns an empty array.
            return Encoding.GetEncoding("ASCII").GetBytes(price.ToString("F" + digits, CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            return new byte[0];
        }
    }

    internal static byte[] DateTimeToBytes(this DateTime date)
    {
        // Produces six ASCII digits: day, month and two-digit year.
        string value = date.ToString("ddMMyy");

        return Encoding.GetEncoding("ASCII").GetBytes(value);
    }

    internal static byte[] DateTimeToCompactBytes(this DateTime date)
    {
        string value = date.ToString("ddMMyyHHmmss");

        return Encoding.GetEncoding("ASCII").GetBytes(value);
    }

    internal static byte[] IntToBytes(this int number, bool writeWithLeadingZeros = false)
    {
        if (writeWithLeadingZeros)
        {
            // Padding only widens to two characters: 5 becomes "05", while 123 stays "123".
            return Encoding.GetEncoding("ASCII").GetBytes(number.ToString().PadLeft(2, '0'));
        }

        return Encoding.GetEncoding("ASCII").GetBytes(number.ToString());
    }

    internal static int BitArrayToInt(this BitArray self)
    {
        var bitArrayLength = self.Length;

        if (bitArrayLength > 32)
        {
            throw new ArgumentException(ResourceStrings.GetString(40535));
        }

        int[] array = new int[1];

        // CopyTo packs bit 0 into the least significant bit, so bits {true, false, true} give 5.
        self.CopyTo(array, 0);

        return array[0];
    }

    internal static int BitArraySliceToInt(this BitArray self, int start, int length)
    {
        var newArray = new BitArray(length);

        // The slice is rebased so bit start becomes bit 0; lengths over 32 throw in BitArrayToInt.
        for (var i = start; i < start + length; i++)
        {
            newArray.Set(i - start, self[i]);
        }

        return newArray.BitArrayToInt();
    }

    internal static byte[] AppendByte(this byte[] responseArray, byte byteToAppend)
    {
        // Builds a new array one byte longer; the input array is left unchanged.
        return responseArray.ToList().Concat(new List <byte> { byteToAppend }).ToArray();
    }

    internal static string EscapeString(this string textFromRegister)
    {
        // Each code 0 through 31 is replaced by text formatted from a resource string with that
        // code, so control characters become visible.
        for (int i = 0; i <= 31; i++)
        {
            char c = (char)i;

            string escapedChar = string.Format(ResourceStrings.GetString(40569), i);
            textFromRegister = textFromRegister.Replace(c.ToString(), escapedChar);
        }

        return textFromRegister;
    }

    internal static NotifyFlags CombineTaxationFlags(this eTaxationType taxGroups)
    {
        // The combined flags are split into single values so each one can be mapped on its own.
        List<eTaxationType> list = taxGroups.GetEnumFlagsAsList();
        NotifyFlags retVal = 0;
        foreach (var taxGroup in list)
        {
            // Each recognised taxation type ORs in its own distinct bit; unlisted values add
            // nothing, and an empty input returns 0.
            switch (taxGroup)
            {
                case eTaxationType.UsnIncome:
                    retVal |= (NotifyFlags)2;
                    break;
                case eTaxationType.UsnIncomeOutcome:
                    retVal |= (NotifyFlags)4;
                    break;
                case eTaxationType.Envd:
                    retVal |= (NotifyFlags)8;
                    break;
                case eTaxationType.Esn:
                    retVal |= (NotifyFlags)16;
                    break;
                case eTaxationType.Patent:
                    retVal |= (NotifyFlags)32;
                    break;
                case eTaxationType.Osn:
                    retVal |= (NotifyFlags)1;
                    break;
            }
        }

        return retVal;
    }
}
