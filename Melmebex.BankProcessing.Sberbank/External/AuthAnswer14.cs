/*
 * Extended native answer block that begins with an embedded AuthAnswer, so its leading bytes can
 * also be read as the shorter block. Card, transaction, goods and error fields follow, packed
 * without padding. ToString prints the extended fields first and the embedded block's text last.
 */
using System;
using System.Runtime.InteropServices;

namespace Melmebex.BankProcessing.Sberbank.External
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct AuthAnswer14
    {
        /// <summary>
        /// This must stay the first field, because moving it shifts every offset the native side
        /// reads and writes.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)] public AuthAnswer ans;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 7)] public char[] AuthCode;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 25)] public char[] CardID;
        [MarshalAs(UnmanagedType.I4)] public int ErrorCode;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 20)] public char[] TransDate;
        [MarshalAs(UnmanagedType.I4)] public int TransNumber;
        [MarshalAs(UnmanagedType.I4)] public int SberOwnCard;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 41)] public char[] Hash;
        /// <summary>
        /// The SizeConst values fix the total size. The extended fields add 487 bytes, so the whole
        /// block is 522 bytes in a 32-bit process and 526 in a 64-bit one. Changing any length
        /// shifts every later field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 104)] public char[] Track3;
        [MarshalAs(UnmanagedType.U4)] public uint RequestID;
        [MarshalAs(UnmanagedType.U4)] public uint Department;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 13)] public char[] RRN;
        [MarshalAs(UnmanagedType.U4)] public uint CurrencyCode;
        /// <summary>
        /// A one-element array still takes exactly one byte in the block, and it prints as a single
        /// character.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 1)] public char[] CardEntryMode;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 33)] public char[] CardName;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 33)] public char[] AID;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 128)] public char[] FullErrorText;
        [MarshalAs(UnmanagedType.U4)] public uint GoodsPrice;
        [MarshalAs(UnmanagedType.U4)] public uint GoodsVolume;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 25)] public char[] GoodsCode;
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 25)] public char[] GoodsName;

        public override string ToString()
        {
            // new string keeps every character of a fixed buffer, trailing NULs included. On a
            // null array, as in a default instance, it yields an empty string.
            return

                StringLookup.gl(33216) +
                string.Format(StringLookup.gl(37777), new string(AuthCode)) +
                string.Format(StringLookup.gl(37761), new string(CardID)) +
                string.Format(StringLookup.gl(37879), ErrorCode) +
                string.Format(StringLookup.gl(37862), new string(TransDate)) +
                string.Format(StringLookup.gl(37841), TransNumber) +
                string.Format(StringLookup.gl(37826), SberOwnCard) +
                string.Format(StringLookup.gl(37695), new string(Hash)) +
                string.Format(StringLookup.gl(37667), new string(Track3)) +
                string.Format(StringLookup.gl(37718), RequestID) +
                string.Format(StringLookup.gl(37515), Department) +
                string.Format(StringLookup.gl(37381), new string(RRN)) +
                string.Format(StringLookup.gl(37390), CurrencyCode) +
                string.Format(StringLookup.gl(37467), new string(CardEntryMode)) +
                string.Format(StringLookup.gl(38314), new string(CardName)) +
                string.Format(StringLookup.gl(38203), new string(AID)) +
                string.Format(StringLookup.gl(38068), new string(FullErrorText)) +
                string.Format(StringLookup.gl(38787), GoodsPrice) +
                string.Format(StringLookup.gl(38909), GoodsVolume) +
                string.Format(StringLookup.gl(38894), new string(GoodsCode)) +
                string.Format(StringLookup.gl(38873), new string(GoodsName)) +
                string.Format(ans.ToString());
        }

    }
}
