/*
 * These printer status bits can be set together. OK is zero, so HasFlag(OK) is true for every
 * value, and OK must be tested with ==.
 */
using System;

namespace Melmebex.FiscalRegister.VikiPrint.Enums
{
	[Flags]
    internal enum eVikiPrintPrinterStatus
    {
        OK = 0,
        PrinterNotReady = 1,
        NoPaper = 2,
        CoverOpened = 4,
		CutterError = 8,
		NoConnection = 128
	}
}
