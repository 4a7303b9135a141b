/*
 * Declares fixed-layout structures for data exchanged with native code. Each one is sequential
 * with Pack = 1, so fields sit back to back with no padding, and each field's offset is the
 * running sum of the sizes before it. AuthAnswer2 to AuthAnswer4 and AuthAnswer12 each extend the
 * same leading run of fields, so a shorter variant matches the start of a longer one. AuthAnswer5
 * breaks that pattern by placing Rrn before AuthCode. PaymentInfoItem ends in the pointer-sized
 * pNextItem, so its size is 4 + 128 + 1 bytes plus 4 or 8, depending on the process bitness.
 */
using System;
using System.Runtime.InteropServices;

namespace Melmebex.BankProcessing.Sberbank.External
{
    #region Структуры

    /// <summary>
    /// Ответ на запрос авторизации
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AuthAnswer12
    {
        /// <summary>
        /// The embedded AuthAnswer is laid out first, so every field below it sits at an offset
        /// shifted by that struct's native size.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)] public AuthAnswer Answer;
        /// <summary>
        /// Each ByValArray is marshaled inline as exactly SizeConst characters. No CharSet is set,
        /// so the default Ansi applies and each char takes one byte.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public char[] AuthCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] public char[] CardID;
        [MarshalAs(UnmanagedType.I4)] public int ErrorCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public char[] TransDate;
        [MarshalAs(UnmanagedType.I4)] public int TransNumber;
        [MarshalAs(UnmanagedType.I4)] public int SberOwnCard;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)] public char[] Hash;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)] public char[] Track3;
        /// <summary>
        /// RequestID has no MarshalAs attribute, but as a uint it still occupies 4 bytes, the same
        /// as Department.
        /// </summary>
        public uint RequestID;
        [MarshalAs(UnmanagedType.U4)] public uint Department;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] public char[] Rrn;
    }

    /// <summary>
    /// Ответ на запрос авторизации
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AuthAnswer2
    {
        [MarshalAs(UnmanagedType.Struct)] public AuthAnswer auth_answ;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public char[] AuthCode;
    }

    /// <summary>
    /// Ответ на запрос авторизации
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AuthAnswer3
    {
        [MarshalAs(UnmanagedType.Struct)] public AuthAnswer auth_answ;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public char[] AuthCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] public char[] CardID;
    }

    /// <summary>
    /// Ответ на запрос авторизации
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AuthAnswer4
    {
        [MarshalAs(UnmanagedType.Struct)] public AuthAnswer auth_answ;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public char[] AuthCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] public char[] CardID;
        [MarshalAs(UnmanagedType.I4)] public int ErrorCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public char[] TransDate;
        [MarshalAs(UnmanagedType.I4)] public int TransNumber;
    }

    /// <summary>
    /// Ответ на запрос авторизации
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AuthAnswer5
    {
        [MarshalAs(UnmanagedType.Struct)] public AuthAnswer auth_answ;
        /// <summary>
        /// Rrn comes directly after the embedded answer here, so AuthCode starts 13 characters
        /// later than in the other variants.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)] public char[] Rrn;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public char[] AuthCode;
    }

    /// <summary>
    /// Элемент информации для оплаты
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PaymentInfoItem
    {
        /// <summary>
        /// Код элемента
        /// </summary>
        [MarshalAs(UnmanagedType.U4)] public uint dwTag;

        /// <summary>
        /// Значение элемента
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public char[] Value;

        /// <summary>
        /// Флаги
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public byte Flags;

        /// <summary>
        /// Следующий
        /// </summary>
        [MarshalAs(UnmanagedType.SysInt)] public IntPtr pNextItem;
    }

    #endregion
}
