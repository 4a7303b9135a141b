/*
 * Sixteen single-bit flags from Value1 to Value32768, plus None, covering exactly the low 16 bits
 * of an int.
 */
using System;

[Flags]
internal enum ValueFlags
{
    None = 0,
    Value1 = 1,
    Value2 = 2,
    Value4 = 4,
    Value8 = 8,
    Value16 = 16,
    Value32 = 32,
    Value64 = 64,
    Value128 = 128,
    Value256 = 256,
    Value512 = 512,
    Value1024 = 1024,
    Value2048 = 2048,
    Value4096 = 4096,
    Value8192 = 8192,
    Value16384 = 16384,
    Value32768 = 32768,
}
