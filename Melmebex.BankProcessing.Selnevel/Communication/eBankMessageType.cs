/*
 * Defines byte-sized message kinds numbered from zero, and a delegate that receives a kind with
 * its status text.
 */
namespace Melmebex.BankProcessing.Selnevel.Communication
{
    enum eBankMessageType : byte
    {
        Status,
        Information,
        Warning,
        YesNo,
        Error,
        Finished,
    }

    internal delegate void IntermediateStatusHandler(eBankMessageType msgType, string status);
}
