/*
 * Reads BER tag-length-value items from a stream: a tag code, then a short-form or long-form
 * length, then that many data bytes. ReadTag returns the total byte count consumed so callers can
 * track their position.
 */
using System.IO;

namespace Melmebex.BankProcessing.Selnevel.Communication.BER
{
    class BerReader : BinaryReader
    {
        public BerReader(Stream stream)
            : base(stream)
        {

        }

        public int ReadTag(out BerTag tag)
        {
            int bytes1, bytes2;
            int tg = ReadTagCode(out bytes1);
            int len = ReadTagLength(out bytes2);
            byte[] data = ReadBytes(len);
            tag = new BerTag(tg, data);
            return len + bytes1 + bytes2;
        }

        public int ReadTagCode(out int bytes)
        {
            byte data = ReadByte();
            int code = data;
            bytes = 1;
            if (!Helper.IsTagCodeHasMore(data))
                return code;

            // When the low five bits of the first byte are all set, more code bytes follow; each
            // later byte with its top bit set continues the code, up to four bytes in all.
            for (int i = 0; i < 3; i++)
            {
                data = ReadByte();
                code <<= 8;
                code |= data;
                bytes++;
                if (!Helper.Has8Bit(data))
                    break;
            }

            return code;
        }

        public int ReadTagLength(out int bytes)
        {
            int data = ReadByte();
            bytes = 1;
            // In long form the low seven bits count the big-endian length bytes, at most four:
            // 0x82 0x01 0x00 gives 256 and consumes three bytes.
            if (data > 0x7F)
            {
                int length = data & 0x7F;
                if (length > 4)
                    throw ExceptionHepler.InvalidLengthFormat(length);

                bytes += length;
                return Helper.ReadInt32Invers(this, length);
            }

            return data;
        }
    }
}
