/*
 * Numbers the print command subtypes from 1, so StartPrint is 1 and Scrolling is 4.
 */
namespace Melmebex.BankProcessing.Selnevel.Communication.Protocol
{
    internal enum ePrintCommandType
    {
        StartPrint = 0x01,

        EndPring,

        PrintLines,

        Scrolling
    }
}
