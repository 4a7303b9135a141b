/*
 * Six single-bit flags, Notify1 to Notify32, that combine by bitwise OR.
 */
using System;

[Flags]
internal enum NotifyFlags
{
    Notify1 = 1,
    Notify2 = 2,
    Notify4 = 4,
    Notify8 = 8,
    Notify16 = 16,
    Notify32 = 32,
}
