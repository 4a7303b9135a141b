/*
 * Nine single-bit status flags, each with a second, descriptive name, such as ShiftOpen for 2 and
 * PaperOut for 128; they combine by OR.
 */
using System;

[Flags]
internal enum Options
{
    Option1 = 1,
    Option2 = 2,
    Option4 = 4,
    Option8 = 8,
    Option16 = 16,
    Option32 = 32,
    Option64 = 64,
    Option128 = 128,
    Option256 = 256,
    Idle = Option1,
    ShiftOpen = Option2,
    ShiftExpired = Option4,
    ReceiptOpen = Option8,
    ServiceDocument = Option16,
    ReportPrinting = Option32,
    FnError = Option64,
    PaperOut = Option128,
    CoverOpen = Option256,
}
