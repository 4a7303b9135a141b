// Stand-in for a Shtrih-M fiscal register with its fiscal drive (ФН), reached through the DrvFR stand-in:
// the clock, the shift, the open document, the fiscal documents with their TLV, the cash and operation
// registers and the setting tables. One device lives at each connection address (COM port or IP:port).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DrvFRLib
{
    internal class Ecr
    {
        private static readonly Dictionary<string, Ecr> devices = new Dictionary<string, Ecr>();

        /// <summary>Устройство по адресу подключения</summary>
        public static Ecr At(string address)
        {
            lock (devices)
            {
                if (!devices.TryGetValue(address, out Ecr ecr))
                    devices[address] = ecr = new Ecr();
                return ecr;
            }
        }

        internal class Document
        {
            public int Number, Type;
            public DateTime DateTime;
            public string FiscalSign;
            public List<byte[]> Tlv;
        }

        public TimeSpan ClockShift;
        public DateTime Now => DateTime.Now + ClockShift;
        public DateTime? PendingDate;

        public bool SessionOpen;
        public int SessionNumber, ReceiptNumber;
        public DateTime SessionOpenedAt;
        public bool Expired => SessionOpen && Now - SessionOpenedAt > TimeSpan.FromHours(24);

        /// <summary>Открытый документ ФН: 0 нет, 1 отчёт о регистрации, 2 открытие смены, 4 чек, 8 закрытие смены, 17 отчёт о состоянии расчётов</summary>
        public int OpenDocument;
        public int CheckType;
        public List<byte[]> Tags = new List<byte[]>();
        public List<decimal> Positions = new List<decimal>();

        public List<Document> Documents = new List<Document>();
        public int SentToOfd;
        public Queue<string> DataOutput = new Queue<string>();

        public decimal Cash;
        public Dictionary<int, decimal> CashRegisters = new Dictionary<int, decimal>();
        public Dictionary<int, int> OperationRegisters = new Dictionary<int, int>();

        public Dictionary<string, object> Table = new Dictionary<string, object>();
        /// <summary>Числовые поля таблиц; остальные поля строковые</summary>
        public static readonly HashSet<string> IntFields = new HashSet<string>
        {
            "13,1,13", "13,1,27", "17,1,17", "19,1,2", "20,1,5", "20,1,16", "20,1,30", "20,1,50", "26,1,2", "26,1,9", "26,1,18"
        };

        public string Inn = "7701234567", RegNumber = "0000000001012345", FnSerial = "9999078900001234";
        public int TaxType = 1, WorkMode;
        public DateTime FnExpiry;

        public Ecr()
        {
            FnExpiry = Now.Date.AddMonths(15);
            // заводской номер ККТ: в таблице 18 и в поле 1 таблицы 20
            Table["18,1,1"] = Table["20,1,1"] = "0012345678901234";
            Table["13,1,13"] = 4;
            Table["17,1,17"] = 4;
            AddDocument(1, new List<byte[]> { Tlv(1018, Inn), Tlv(1037, RegNumber) });
            SentToOfd = 1;
        }

        /// <summary>Режим ККТ</summary>
        public int Mode => DataOutput.Count > 0 ? 1 : OpenDocument == 4 ? 8 : !SessionOpen ? 4 : Expired ? 3 : 2;

        public Document Find(int number) => Documents.FirstOrDefault(d => d.Number == number);

        /// <summary>Формирует фискальный документ: номер, дата, фискальный признак и TLV</summary>
        public Document AddDocument(int type, List<byte[]> tlv)
        {
            var doc = new Document { Number = Documents.Count + 1, Type = type, DateTime = Now.AddTicks(-(Now.Ticks % TimeSpan.TicksPerSecond)) };
            tlv.Add(Tlv(1040, BitConverter.GetBytes(doc.Number)));
            tlv.Add(Tlv(1012, BitConverter.GetBytes((uint)(doc.DateTime.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds)));
            if (SessionNumber > 0)
                tlv.Add(Tlv(1038, BitConverter.GetBytes(SessionNumber)));
            uint hash = 2166136261;
            foreach (byte b in tlv.SelectMany(t => t))
                hash = (hash ^ b) * 16777619;
            doc.FiscalSign = (hash % 10000000000L).ToString();
            tlv.Add(Tlv(1077, doc.FiscalSign));
            doc.Tlv = tlv;
            Documents.Add(doc);
            OpenDocument = 0;
            Tags = new List<byte[]>();
            return doc;
        }

        public void Add(Dictionary<int, decimal> regs, int reg, decimal value) => regs[reg] = (regs.TryGetValue(reg, out decimal v) ? v : 0) + value;

        /// <summary>Счётчик операций в операционном регистре</summary>
        public void Count(int reg) => OperationRegisters[reg] = (OperationRegisters.TryGetValue(reg, out int n) ? n : 0) + 1;

        public static byte[] Tlv(int tag, byte[] value) =>
            BitConverter.GetBytes((ushort)tag).Concat(BitConverter.GetBytes((ushort)value.Length)).Concat(value).ToArray();

        public static byte[] Tlv(int tag, string value) => Tlv(tag, Encoding.GetEncoding(866).GetBytes(value ?? string.Empty));

        /// <summary>Денежная сумма в копейках (VLN)</summary>
        public static byte[] Tlv(int tag, decimal sum) => Tlv(tag, BitConverter.GetBytes((ulong)Math.Round(sum * 100)).Take(6).ToArray());
    }
}
