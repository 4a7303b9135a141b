/*
 * Decodes one tag-length-value record into Tag, Length and a typed Value. Both constructors turn
 * their input into a binary buffer and pass it to Parse, then catch and log any exception, so a
 * bad record keeps whatever properties were set before the failure. Parse reads a 4-byte header
 * and clamps the length to the bytes present. It then decodes the value through one of two
 * hard-coded tags or the table in GetTagDataType. Container tags are split into child records,
 * each parsed by a new TLVData, so nesting recurses through the same code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
    public partial class TLVData
    {
        #region ATTRIBUTES

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Соответствие HEX символов их значениям
        /// </summary>
        private static readonly Dictionary<char, byte> _hexMap = new Dictionary<char, byte>()
        {
            { 'a', 10 }, { 'b', 11 }, { 'c', 12 }, { 'd', 13 }, { 'e', 14 }, { 'f', 15 },
            { 'A', 10 }, { 'B', 11 }, { 'C', 12 }, { 'D', 13 }, { 'E', 14 }, { 'F', 15 },
            { '0', 0 }, { '1', 1 }, { '2', 2 }, { '3', 3 }, { '4', 4 },
            { '5', 5 }, { '6', 6 }, { '7', 7 }, { '8', 8 }, { '9', 9 }
        };

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Тэг данных
        /// </summary>
        public int Tag { get; private set; }

        /// <summary>
        /// Длина данных
        /// </summary>
        public int Length { get; private set; }
        /// <summary>
        /// Данные
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// Данные в строковом представлении
        /// </summary>
        public string ValueString
        {
            get
            {
                return GetValueString();
            }
        }

        #endregion

        #region CONSTRUCTORS

        public TLVData(byte[] bytes, bool convertFromCP866 = true)
        {
            // Null input and input of fewer than five bytes are not parsed at all: Tag and Length
            // stay 0, Value stays null, and nothing is logged. The check applies to the raw input,
            // before any hex conversion.
            if (bytes == null || bytes.Length < 5)
                return;

            try
            {
                // With convertFromCP866 set, the bytes are read as cp866 text made of hex digit
                // characters, which the helper turns into the binary record. Nested children pass
                // false because their bytes are already binary.
                var bytesInHexFormat = convertFromCP866 ?
                    Helpers.Extensions.HEXStringToByteArray(Encoding.GetEncoding("cp866").GetString(bytes)) :
                    bytes;

                Parse(bytesInHexFormat);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Неудалось разобрать ответ:" + BitConverter.ToString(bytes));
            }
        }

        /// <summary>
        /// Null, empty or malformed hex makes HexStringToBytes throw; the catch below logs it and
        /// the object keeps its defaults.
        /// </summary>
        public TLVData(string hexData)
        {
            try
            {
                var bytesInHexFormat = HexStringToBytes(hexData);

                Parse(bytesInHexFormat);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Неудалось разобрать ответ:" + hexData);
            }
        }

        /// <summary>
        /// Метод разбора байтового массива
        /// </summary>
        /// <param name="bytesInHexFormat">Байтовый массив в HEX представлении</param>
        private void Parse(byte[] bytesInHexFormat)
        {
            byte[] tlvBytes = null;

            // Tag and Length are 16-bit values in machine byte order, which is little-endian on
            // common platforms: leading bytes 0B 05 give Tag 0x050B = 1291.
            Tag = BitConverter.ToUInt16(bytesInHexFormat, 0);
            Length = BitConverter.ToUInt16(bytesInHexFormat, 2);

            // A declared length that overruns the buffer is clamped: a 10-byte buffer declaring 20
            // gives Length 6. A shorter declared length is kept, so trailing bytes are ignored.
            if (Length > bytesInHexFormat.Length - 4)
                Length = bytesInHexFormat.Length - 4;

            if (Tag == 1291)
            {
                // Six bytes after the header are taken regardless of Length, so the buffer needs
                // at least ten bytes; otherwise Array.Copy throws into the constructor's catch.
                // Reversing the six bytes and reading four of them gives the last four bytes as a
                // big-endian number: 00 00 00 00 01 02 gives 258.
                var buffer = new byte[6];
                Array.Copy(bytesInHexFormat, 4, buffer, 0, 6);
                Value = BitConverter.ToUInt32(buffer.Reverse().ToArray(), 0);
            }
            else if (Tag == 1157)
            {
                // The value byte at offset 4 is skipped, and the remaining Length - 1 bytes hold
                // the amount in hundredths. A len outside 1..8 leaves Value null.
                var len = Length - 1;
                switch (len)
                {
                    case 1:
                        Value = bytesInHexFormat[5] / 100d;
                        break;
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        // The zeroed 8-byte buffer pads the little-endian amount to a full UInt64:
                        // len 2 with bytes 10 27 reads 0x2710 = 10000, which gives 100.0.
                        var amountBytes = new byte[8];
                        Array.Copy(bytesInHexFormat, 5, amountBytes, 0, len);
                        Value = BitConverter.ToUInt64(amountBytes, 0) / 100d;
                        break;
                    case 8:
                        Value = BitConverter.ToDouble(bytesInHexFormat, 5) / 100d;
                        break;
                }
            }
            else
            {
                // Tags not handled above get their decoding from the lookup table, and any tag not
                // listed there is decoded as cp866 text.
                var tagType = GetTagDataType(Tag);

                if (tagType == typeof(String))
                {
                    Value = Encoding.GetEncoding("cp866").GetString(bytesInHexFormat, 4, Length);
                }
                else if (tagType == typeof(Int32))
                {
                    // Four bytes at offset 4 are read whatever Length says; the UInt16, Byte and
                    // Double branches also read fixed sizes. A buffer that is too short throws
                    // into the constructor's catch.
                    Value = BitConverter.ToInt32(bytesInHexFormat, 4);
                }
                else if (tagType == typeof(UInt16))
                {
                    Value = BitConverter.ToUInt16(bytesInHexFormat, 4);
                }
                else if (tagType == typeof(Byte))
                {
                    Value = bytesInHexFormat[4];
                }
                else if (tagType == typeof(Double))
                {
                    Value = BitConverter.ToDouble(bytesInHexFormat, 4);
                }
                else if (tagType == typeof(DateTime))
                {
                    // The seconds count from the base in UnixTimeStampToDateTime and come back in
                    // local time. One hour is then subtracted, so 3600 seconds yields the base
                    // instant itself, shown in local time.
                    var seconds = BitConverter.ToUInt32(bytesInHexFormat, 4);
                    var time = UnixTimeStampToDateTime(seconds);
                    Value = time.AddHours(-1);
                }
                else if (tagType == typeof(float))
                {
                    // Amounts in hundredths: the Length value bytes go into a zeroed 8-byte buffer
                    // and are read as a UInt64, then rounded to two decimals. Bytes 39 30 give
                    // 12345, which becomes 123.45. Value ends up a double, and a Length above
                    // eight makes Array.Copy throw.
                    tlvBytes = new byte[8];
                    Array.Copy(bytesInHexFormat, 4, tlvBytes, 0, Length);
                    Value = (Math.Round(BitConverter.ToUInt64(tlvBytes, 0) / 100d, 2));
                }
                else if (tagType == typeof(STLVData))
                {
                    var tlv = new STLVData()
                    {
                        TlvDatas = new List<TLVData>(),
                        Tag = Tag,
                        Length = Length,
                    };

                    var tlvBytesInHexFormat = new byte[Length];

                    Array.Copy(bytesInHexFormat, 4, tlvBytesInHexFormat, 0, Length);


                    // Each pass takes one child off the front of the remaining payload. It reads
                    // the child's 16-bit length at offset 2, copies the header plus the value, and
                    // parses that without cp866 conversion. A 12-byte payload holding two children
                    // that each declare length 2 yields two entries, and the loop ends when the
                    // remainder is empty.
                    while (true)
                    {
                        // Fewer than four remaining bytes cannot hold a child header, so the loop
                        // stops with a warning and keeps the children parsed so far.
                        if (tlvBytesInHexFormat.Length < 4)
                        {
                            _logger.Warn(string.Format("Полученные длинна тэгов {0} не соответсвует. В ответе не содержалось достаточного количества байт.", Tag));
                            break;
                        }

                        var tlvLength = BitConverter.ToUInt16(tlvBytesInHexFormat, 2);

                        tlvBytes = new byte[4 + tlvLength];

                        Array.Copy(tlvBytesInHexFormat, 0, tlvBytes, 0, tlvLength + 4);

                        // A child with declared length 0 is only four bytes long, so the
                        // constructor's length check returns early; the child is still added, with
                        // Tag 0 and a null Value.
                        tlv.TlvDatas.Add(new TLVData(tlvBytes, false));

                        if (tlvBytesInHexFormat.Length < tlvLength + 4)
                        {
                            _logger.Warn(string.Format("Полученные длинна тэгов {0} не соответсвует. В ответе не содержалось достаточного количества байт.", Tag));
                            break;
                        }

                        tlvBytesInHexFormat = tlvBytesInHexFormat.Skip(4 + tlvLength)
                                                                 .Take(tlvBytesInHexFormat.Length - 4 - tlvLength)
                                                                 .ToArray();

                        if (tlvBytesInHexFormat.Length == 0)
                            break;
                    }

                    Value = tlv;
                }
            }
        }

        /// <summary>
        /// Convert string representation of bytes to array
        /// </summary>
        public static byte[] HexStringToBytes(string hex)
        {
            // validate string
            if (string.IsNullOrWhiteSpace(hex))
                throw new ArgumentException("cannot be null, empty or whitespace");

            // validate hex delimiter
            bool isDelimited = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase);

            // length of delimiter
            int delimiterLength = 2;

            // "0x" with nothing after it is rejected. "0X" also counts as a prefix because the
            // comparison ignores case, and strings without a prefix go to the shared helper
            // instead of the loop below.
            if (isDelimited && hex.Length == 2)
                throw new ArgumentException("invalid hex pattern");

            // return string converted to byte array
            if (!isDelimited)
                return Helpers.Extensions.HEXStringToByteArray(hex);

            var bytes = new byte[(hex.Length - delimiterLength) / 2];

            try
            {
                int byteIndex = 0;
                for (int charIndex = delimiterLength; charIndex < hex.Length; charIndex += 2, byteIndex++)
                {
                    char high = hex[charIndex];
                    char low = hex[charIndex + 1];
                    // Each character pair becomes the high nibble shifted left four bits, OR'd
                    // with the low nibble: "1F" gives 1 << 4 | 15 = 31. A character missing from
                    // _hexMap surfaces as a FormatException.
                    bytes[byteIndex] = (byte)(_hexMap[high] << 4 | _hexMap[low]);
                }
            }
            catch (KeyNotFoundException)
            {
                throw new FormatException("hex string contains invalid characters");
            }

            return bytes;
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Метод получения типа данных TLV тега
        /// </summary>
        private Type GetTagDataType(int tag)
        {
            // Maps a tag number to how Parse decodes it. float marks unsigned amounts in
            // hundredths, which are decoded to double, and STLVData marks a container of nested
            // records.
            switch (tag)
            {
                case 1059:
                case 1068:
                case 1084:
                case 1129:
                case 1130:
                case 1131:
                case 1132:
                case 1133:
                case 1145:
                case 1146:
                case 1157:
                case 1158:
                case 1174:
                case 1194:
                case 1223:
                case 1224:
                case 1232:
                case 1233:
                    return typeof(STLVData);
                case 1000:
                case 1005:
                case 1008:
                case 1009:
                case 1013:
                case 1016:
                case 1017:
                case 1018:
                case 1021:
                case 1026:
                case 1030:
                case 1036:
                case 1037:
                case 1041:
                case 1044:
                case 1046:
                case 1048:
                case 1060:
                case 1073:
                case 1074:
                case 1075:
                case 1077:
                case 1078:
                case 1085:
                case 1086:
                case 1117:
                case 1162:
                case 1171:
                case 1177:
                case 1179:
                case 1187:
                case 1188:
                case 1191:
                case 1192:
                case 1196:
                case 1197:
                case 1203:
                case 1208:
                case 1225:
                case 1226:
                case 1227:
                case 1228:
                case 1230:
                case 1231:
                    return typeof(String);
                case 1012:
                case 1098:
                case 1178:
                    return typeof(DateTime);
                case 1038:
                case 1040:
                case 1042:
                case 1097:
                case 1111:
                case 1116:
                case 1118:
                case 1134:
                case 1135:
                case 1144:
                case 1148:
                case 1149:
                case 1205:
                    return typeof(Int32);
                case 1213:
                    return typeof(UInt16);
                case 1023:
                    return typeof(Double);
                case 1020:
                case 1031:
                case 1043:
                case 1079:
                case 1081:
                case 1102:
                case 1103:
                case 1104:
                case 1105:
                case 1106:
                case 1107:
                case 1136:
                case 1138:
                case 1139:
                case 1140:
                case 1141:
                case 1142:
                case 1143:
                case 1151:
                case 1152:
                case 1153:
                case 1154:
                case 1155:
                case 1183:
                case 1184:
                case 1198:
                case 1200:
                case 1201:
                case 1215:
                case 1216:
                case 1217:
                case 1218:
                case 1219:
                case 1220:
                case 1229:
                    return typeof(float);
                case 1001:
                case 1002:
                case 1022:
                case 1050:
                case 1051:
                case 1052:
                case 1053:
                case 1054:
                case 1055:
                case 1056:
                case 1057:
                case 1062:
                case 1101:
                case 1108:
                case 1109:
                case 1110:
                case 1126:
                case 1173:
                case 1189:
                case 1190:
                case 1193:
                case 1199:
                case 1206:
                case 1207:
                case 1209:
                case 1212:
                case 1214:
                case 1221:
                case 1222:
                    return typeof(Byte);
                default:
                    // Unlisted tags fall back to String, so an unknown tag is read as cp866 text
                    // rather than rejected.
                    return typeof(String);
            }
        }

        /// <summary>
        /// Метод конвертирования Unix Timestamp в DateTime
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            DateTime dateTime;

            // Timestamp is seconds past 2000-01-01
            DateTime localDateTime = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);

            // Despite the method's name, the count starts from the base DateTime built just above,
            // not from the 1970 Unix epoch.
            dateTime = localDateTime.AddSeconds(unixTimeStamp);
            // The UTC result is converted to the machine's local time zone, so the same stamp
            // gives different clock times in different zones.
            localDateTime = dateTime.ToLocalTime();

            return localDateTime;
        }

        #endregion
    }
}
