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
        public List<BerTag> InnerTags { get; set; } = new List<BerTag>();

        public BerTag(int code, byte[] data)
        {
            Code = code;
            BytesData = data;
            bool isContainer =
                Tag == eTag.MainTag ||
                Tag == eTag.OperationData ||
                Tag == eTag.SlipTLV;

            byte[] codeBytes = System.BitConverter.GetBytes(code).ToList().ReverseWithTrimEnd().ToArray();
            TagBytes = new byte[data.Length + codeBytes.Length + (isContainer ? 0 : 1)];
            Array.Copy(codeBytes, 0, TagBytes, 0, codeBytes.Length);
            TagBytes[codeBytes.Length] = (byte)(data.Length);
            Array.Copy(BytesData, 0, TagBytes, codeBytes.Length + (isContainer ? 0 : 1), BytesData.Length);

            if (isContainer && TagBytes.Length > 3)
            {
                InnerTags.AddRange(Helper.ReadTags(BytesData, 0, BytesData.Length));
            }
        }

        public BerTag(int code, byte data)
        {
            Code = code;
            BytesData = new byte[] { data };
            bool isContainer =
                Tag == eTag.MainTag ||
                Tag == eTag.OperationData ||
                Tag == eTag.SlipTLV;

            byte[] codeBytes = System.BitConverter.GetBytes(code).ToList().ReverseWithTrimEnd().ToArray();
            TagBytes = new byte[BytesData.Length + codeBytes.Length + (isContainer ? 0 : 1)];
            Array.Copy(codeBytes, 0, TagBytes, 0, codeBytes.Length);
            TagBytes[codeBytes.Length] = 1;
            Array.Copy(BytesData, 0, TagBytes, codeBytes.Length + (isContainer ? 0 : 1), BytesData.Length);

            if (isContainer && TagBytes.Length > 3)
            {
                InnerTags.AddRange(Helper.ReadTags(BytesData, 0, BytesData.Length));
            }
        }

        public BerTag(int code, string data)
        {
            Code = code;
            BytesData = Encoding.ASCII.GetBytes(data);
            byte[] codeBytes = System.BitConverter.GetBytes(code).ToList().ReverseWithTrimEnd().ToArray();
            TagBytes = new byte[BytesData.Length + codeBytes.Length + 1];
            Array.Copy(codeBytes, 0, TagBytes, 0, codeBytes.Length);
            TagBytes[codeBytes.Length] = (byte)(data.Length);
            Array.Copy(BytesData, 0, TagBytes, codeBytes.Length + 1, BytesData.Length);
        }

        public string AsASCII { get { return BytesData.Length == 0 ? string.Empty : Encoding.ASCII.GetString(BytesData); } }
        public string AsUTF8 { get { return BytesData.Length == 0 ? string.Empty : Encoding.UTF8.GetString(BytesData); } }

        public int AsInt
        {
            get
            {
                byte[] arr = new byte[4];
                Array.Copy(BytesData, 0, arr, 0, BytesData.Length >= 4 ? 4 : BytesData.Length);
                return BitConverter.ToInt32(arr, 0);
            }
        }

        public uint AsShort
        {
            get
            {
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
            if (dataAsArr != null)
                dataString = BitConverter.ToString(dataAsArr);
            else if (data is byte)
                dataString = ((byte)data).ToString("X2");
            else
                dataString = string.Format("{0} [{1}]", data, BitConverter.ToString(BytesData));
            
            return string.Format("Tag: 0x{0:X2} ({1}): {2}", (byte)Tag, Tag, dataString);
        }
    }
}
