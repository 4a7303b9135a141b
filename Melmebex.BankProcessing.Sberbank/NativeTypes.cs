/*
 * Declares numeric status and stage codes and an authorization result struct. ResultCode leaves 7
 * and 8 unused. NativeAuthResult repeats the first four fields of AuthAnswer4 but sets no Pack, so
 * default alignment applies and its native layout can differ.
 */
using System.Runtime.InteropServices;
using Melmebex.BankProcessing.Sberbank.External;

enum ResultCode
{
    Ok = 0,
    Busy = 1,
    Waiting = 2,
    Done = 3,
    Failed = 4,
    Canceled = 5,
    TimedOut = 6,
    Closed = 9
}

enum Stage
{
    Stage1 = 1,
    Stage2 = 2,
    Stage3 = 3,
    Stage4 = 4,
    Stage5 = 5,
    Stage6 = 6,
    Stage7 = 7,
    Stage8 = 8,
    Stage9 = 9,
    Stage10 = 10,
    Stage11 = 11,
    Stage12 = 12,
    Stage13 = 13,
    Stage14 = 14,
    Stage15 = 15,
    Stage16 = 16,
    Stage17 = 17,
    Stage18 = 18,
    Stage19 = 19,
    Stage20 = 20,
    Stage21 = 21
}

/// <summary>
/// Данные авторизации
/// </summary>
struct NativeAuthResult
{
    [MarshalAs(UnmanagedType.Struct)]
    public AuthAnswer Answer;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    public char[] AuthCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
    public char[] CardId;
    [MarshalAs(UnmanagedType.I4)]
    public int ErrorCode;
};
