/*
 * Bit flags. Phase3 (12) equals Phase1 | Phase2, Phase5 (20) equals Phase1 | Phase4, and None is
 * zero.
 */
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
    None = 0,
    SelfDefined = Flag1,
    Back = Flag2,
    Phase1 = Flag4,
    Phase2 = Flag8,
    Phase3 = Flag12,
    Phase4 = Flag16,
    Phase5 = Flag20,
    Correction = Flag32,
    Consumption = Flag64,
}
