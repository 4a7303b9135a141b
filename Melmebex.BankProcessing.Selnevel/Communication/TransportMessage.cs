/*
 * Carries the fields of one transport-level frame: type, session id, length, flags, CRC, a base
 * answer and payload bytes.
 */
using Melmebex.BankProcessing.Selnevel.Communication.Protocol;

namespace Melmebex.BankProcessing.Selnevel.Communication
{
    class TransportMessage
    {
        public eCommandType Type { get; set; }
        public byte SessionId { get; set; }
        public ushort Length { get; set; }
        public byte Flags { get; set; }
        public int CRC { get; set; }
        public byte[] BaseAnswer { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// Shows Length only when it is non-zero and Data only when it is set, as hyphen-separated
        /// hex.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Message {0}, SessionId {1}{2}{3}", Type, SessionId,
                Length > 0 ? string.Format(", Length {0}", Length) : string.Empty,
                Data == null ? string.Empty : ", Data: " + System.BitConverter.ToString(Data));
        }
    }
}
