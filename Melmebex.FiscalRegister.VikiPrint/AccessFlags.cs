/*
 * Bit flags; each named access value is one power-of-two bit.
 */
using System;

[Flags]
internal enum AccessFlags
{
    Access1 = 1,
    Access2 = 2,
    Access4 = 4,
    Access8 = 8,
    Insurance = Access1,
    PawnShop = Access2,
    Marking = Access4,
}
