/*
 * Managed mirror of a native answer block, laid out byte for byte with no padding, plus a ToString
 * that prints each field for logging.
 */
using System;
using System.Runtime.InteropServices;

namespace Melmebex.BankProcessing.Sberbank.External
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct AuthAnswer
    {
        [MarshalAs(UnmanagedType.I4)] public int TType;
        [MarshalAs(UnmanagedType.U4)] public UInt32 Amount;
        /// <summary>
        /// ByValArray fields sit inline as fixed runs of one-byte ANSI characters. With Pack = 1
        /// the block is 35 bytes in a 32-bit process and 39 in a 64-bit one, because Check is
        /// pointer-sized.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public char[] RCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public char[] AMessage;
        [MarshalAs(UnmanagedType.I4)] public int CType;
        [MarshalAs(UnmanagedType.SysInt)] public IntPtr Check;

        public override string ToString()
        {
            return

                StringLookup.gl(33193) +
                string.Format(StringLookup.gl(33024), TType) +
                string.Format(StringLookup.gl(33137), Amount) +
                string.Format(StringLookup.gl(32955), new string(RCode)) +
                string.Format(StringLookup.gl(32942), new string(AMessage)) +
                string.Format(StringLookup.gl(32926), CType) +
                string.Format(StringLookup.gl(32909), Check);
        }
    }
}
