/*
 * These are bit flags for print options, combined with bitwise OR. The values 8 and 16 have no
 * name.
 */
using System;

namespace Melmebex.FiscalRegister.VikiPrint.Enums
{
    [Flags]
    public enum ePUParams
    {
        PrintWithReducedLineSpacing = 1,
		FullCut = 2,
		PrintGraphicLogo = 4,
		PrintQR = 32,
		PrintDepartments = 64,
		DoNotPrintDocuments = 128
    }
}
