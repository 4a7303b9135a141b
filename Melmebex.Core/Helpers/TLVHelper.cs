/*
 * Splits a hex string into consecutive TLV records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.Core.Helpers
{
    public static class TLVHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static List<TLVData> ParseTLVFromHEX(string hex)
        {
            if (String.IsNullOrEmpty(hex))
                return new List<TLVData>();

            List<TLVData> results = new List<TLVData>();
            byte[] buffer = null;
            try
            {
                byte[] byteArray = hex.HEXStringToByteArray();
                while (true)
                {
                    // Bytes 2-3 hold the value length, read as a machine-endian UInt16. Each
                    // record is that length plus a 4-byte header: bytes 05 00 give length 5 and a
                    // 9-byte record.
                    ushort len = BitConverter.ToUInt16(byteArray, 2);
                    buffer = new byte[len + 4];
                    Array.Copy(byteArray, 0, buffer, 0, len + 4);

                    TLVData tlv = new TLVData(buffer, false);
                    results.Add(tlv);

                    // The consumed record is dropped and parsing repeats until no bytes remain.
                    byteArray = byteArray.Skip(len + 4).Take(byteArray.Length - len - 4).ToArray();

                    if (byteArray.Length == 0)
                        break;
                }
            }
            catch (Exception e)
            {
                // Truncated or malformed input ends parsing here; the records decoded so far are
                // still returned.
                _logger.Warn(e, "Error al decodificar TLV from HEX: " + hex);
            }

            return results;
        }
    }
}
