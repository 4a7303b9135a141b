/*
 * Shorter extended native answer: an embedded AuthAnswer followed by authorization code, card id,
 * error code, transaction date and number, and RRN, all packed without padding. ToString lists
 * these fields and then the embedded block.
 */
using System;
using System.Runtime.InteropServices;

namespace Melmebex.BankProcessing.Sberbank.External
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct AuthAnswer6
    {
        [MarshalAs(UnmanagedType.Struct)] public AuthAnswer auth_answ;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=7)] public char[] AuthCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=25)] public char[] CardID;
        [MarshalAs(UnmanagedType.I4)] public int ErrorCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=20)] public char[] TransDate;
        [MarshalAs(UnmanagedType.I4)] public int TransNumber;
        /// <summary>
        /// With Pack = 1 the extended part is 73 bytes. That makes 108 bytes in total in a 32-bit
        /// process and 112 in a 64-bit one, where the embedded Check pointer grows.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] public char[] RRN;

        public override string ToString()
        {
            return

                StringLookup.gl(33254) +
                string.Format(StringLookup.gl(33727), new string(AuthCode)) +
                string.Format(StringLookup.gl(33711), new string(CardID)) +
                string.Format(StringLookup.gl(33693), ErrorCode) +
                string.Format(StringLookup.gl(33676), new string(TransDate)) +
                string.Format(StringLookup.gl(33791), TransNumber) +
                string.Format(StringLookup.gl(33768), new string(RRN)) +
                string.Format(auth_answ.ToString());
        }
    }
}
