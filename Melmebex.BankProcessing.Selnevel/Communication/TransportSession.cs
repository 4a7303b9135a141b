using Melmebex.BankProcessing.Selnevel.Communication.BER;
using Melmebex.BankProcessing.Selnevel.Communication.Protocol;
using System.IO;

namespace Melmebex.BankProcessing.Selnevel.Communication
{
    /// <summary>
    /// Сеанс транспортного уровня с терминалом поверх потока (TCP): SYN - SYNACK открывают сеанс, каждое сообщение DATA
    /// подтверждается ACK (NAK - повтор), FIN закрывает сеанс.
    /// Кадр: тип (1 байт), номер сеанса (1), флаги (1), длина данных (2, старший байт первым), данные,
    /// контрольная сумма (1, XOR всех предыдущих байт кадра)
    /// </summary>
    class TransportSession
    {
        private const int HeaderSize = 5;
        private const int MaxRepeats = 3;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly Stream stream;
        private readonly BinaryReader reader;

        public byte SessionId { get; private set; }

        public TransportSession(Stream stream)
        {
            this.stream = stream;
            reader = new BinaryReader(stream);
        }

        /// <summary>
        /// Открыть сеанс (сторона кассы): SYN и ожидание SYNACK
        /// </summary>
        public void Open(byte sessionId)
        {
            SessionId = sessionId;
            Write(eCommandType.SYN);
            var answer = Read();
            if (answer.Type != eCommandType.SYNACK || answer.SessionId != SessionId)
                throw new InvalidDataException("Терминал не открыл сеанс: " + answer);
        }

        /// <summary>
        /// Принять сеанс (сторона терминала): ожидание SYN и ответ SYNACK
        /// </summary>
        public void Accept()
        {
            var request = Read();
            if (request.Type != eCommandType.SYN)
                throw new InvalidDataException("Ожидалось открытие сеанса: " + request);

            SessionId = request.SessionId;
            Write(eCommandType.SYNACK);
        }

        /// <summary>
        /// Передать данные: DATA повторяется после NAK, пока не придёт ACK
        /// </summary>
        public void Send(byte[] data)
        {
            for (int i = 0; i < MaxRepeats; i++)
            {
                Write(eCommandType.DATA, data);
                var answer = Read();
                if (answer.Type == eCommandType.ACK)
                    return;

                if (answer.Type != eCommandType.NAK)
                    throw new InvalidDataException("Нет подтверждения данных: " + answer);
            }

            throw new IOException("Данные не приняты после " + MaxRepeats + " попыток");
        }

        /// <summary>
        /// Принять данные: DATA с верной контрольной суммой подтверждается ACK, с неверной - NAK
        /// </summary>
        /// <returns>Данные или null, если другая сторона закрыла сеанс (FIN)</returns>
        public byte[] Receive()
        {
            while (true)
            {
                var message = Read();
                if (message.Type == eCommandType.FIN)
                    return null;

                if (message.Type != eCommandType.DATA)
                    continue;

                bool valid = Helper.XORArray(message.BaseAnswer) == 0;
                Write(valid ? eCommandType.ACK : eCommandType.NAK);
                if (valid)
                    return message.Data;
            }
        }

        /// <summary>
        /// Закрыть сеанс (FIN)
        /// </summary>
        public void Close()
        {
            Write(eCommandType.FIN);
        }

        private void Write(eCommandType type, byte[] data = null)
        {
            data = data ?? new byte[0];
            var message = new TransportMessage { Type = type, SessionId = SessionId, Length = (ushort)data.Length, Data = data };
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write((byte)message.Type);
                bw.Write(message.SessionId);
                bw.Write(message.Flags);
                bw.WriteInvers(message.Length);
                bw.Write(data);
                bw.Write((byte)0);
                bw.Flush();

                byte[] frame = ms.ToArray();
                frame[frame.Length - 1] = Helper.XORArray(frame);
                logger.Trace("-> " + message);
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }

        private TransportMessage Read()
        {
            byte[] header = ReadExactly(HeaderSize);
            ushort length = (ushort)(header[3] << 8 | header[4]);
            byte[] data = ReadExactly(length);
            byte crc = reader.ReadByte();

            byte[] frame = new byte[HeaderSize + length + 1];
            header.CopyTo(frame, 0);
            data.CopyTo(frame, HeaderSize);
            frame[frame.Length - 1] = crc;

            var message = new TransportMessage
            {
                Type = (eCommandType)header[0],
                SessionId = header[1],
                Flags = header[2],
                Length = length,
                CRC = crc,
                BaseAnswer = frame,
                Data = data
            };
            logger.Trace("<- " + message);
            return message;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length < count)
                throw new EndOfStreamException("Соединение закрыто");

            return bytes;
        }
    }
}
