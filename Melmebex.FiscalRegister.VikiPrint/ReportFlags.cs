/*
 * Report bits 1, 2, 16 and 32; None and Default are zero.
 */
using System;

[Flags]
internal enum ReportFlags
{
    Report1 = 1,
    Report2 = 2,
    Report16 = 16,
    Report32 = 32,
    None = 0,
    Default = None,
    AdditionalAttribute = Report1,
}
