/*
 * Lists barcode alignments as a COM interop enum, matched to the library's type by its Guid and
 * TypeIdentifier.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace DrvFRLib
{

    [Guid("E6D6AEFE-F942-45D9-847F-B307AA023A83")]
    [TypeIdentifier("332c8050-469c-4b4d-a192-68cd3cb252ba", "DrvFRLib.TBarcodeAlignment")]
    public enum TBarcodeAlignment
    {
        /// <summary>
        /// Zero is center, so an unset alignment value defaults to centering the barcode.
        /// </summary>
        baCenter = 0,
        baLeft = 1,
        baRight = 2
    }
}
