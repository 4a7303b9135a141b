/*
 * Names the stages of a card operation in order: start, card, PIN, authorization, connection and
 * receipt printing, ending in approval or denial. The values run implicitly from 0.
 */
namespace Melmebex.BankProcessing.Selnevel.Communication.Protocol
{
    using System.Reflection;


    [Obfuscation(Exclude = true, Feature = "renaming")]
    internal enum eProgressStatus
    {
        Started,

        WaitCard,

        CardReaded,

        WaitingForWithdrawal,

        WaitingPIN,

        PINEntryCompleted,

        AuthProcessStarted,

        ConnectEstablished,

        AuthProcessFinished,

        PrintReceiptStarted,

        PrintReceiptFinished,

        Approve,

        Deny
    }
}
