/*
 * Error codes, each member named after its own numeric value, with negative values spelled Minus.
 * No descriptions are attached.
 */
namespace Melmebex.FiscalRegister.Mercury.Enums
{
    internal enum eErrorCode
    {
        Error3001 = 3001,
        ErrorMinus217 = -217,
        ErrorMinus1 = -1,
        ErrorMinus2 = -2,
        Error1004 = 1004,
        Error616 = 616,
        Error618 = 618,
        Error646 = 646,
        Error1002 = 1002,
        Error3003 = 3003,
    }
}
