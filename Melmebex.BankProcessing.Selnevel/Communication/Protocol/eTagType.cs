/*
 * Lists value encodings, with Unknown as zero and therefore the default, and the others numbered 1
 * to 12 in declared order.
 */
namespace Melmebex.BankProcessing.Selnevel.Communication.Protocol
{
    using System;

    internal enum eTagType
    {
        Unknown = 0,
        Byte,
        Short,
        Int,
        Long,
        ASCII,
        UTF8,
        TLV,
        BIN,
        BCD,
        Date,
        Time,
        Decimal
    }
}
