using System;

[Flags]
internal enum ErrorFlags
{
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag8 = 8,
    Flag12 = 12,
    Flag16 = 16,
    Flag32 = 32,
    Flag20 = 20,
    Flag64 = 64,
}
