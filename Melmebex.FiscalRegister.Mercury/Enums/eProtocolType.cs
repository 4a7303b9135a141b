/*
 * Protocol variants numbered 1 to 3; no member has the value 0.
 */
namespace Melmebex.FiscalRegister.Mercury.Enums
{
    internal enum eProtocolType
    {
        Type1 = 1,
        Type2 = 2,
        Type3 = 3,
    }
}
