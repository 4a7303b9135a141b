/*
 * Defines the numeric codes of the protocol layer: command classes, operation codes, execution
 * operation codes and transport frame types.
 */
namespace Melmebex.BankProcessing.Selnevel.Communication.Protocol
{
    enum eCommandClass
    {
        Operation = 0x01,
        Dialog = 0x02,
        Communication = 0x03,
        PrintReceipt = 0x04,
        SendOperationStatus = 0x05,
        Ping = 0xAA,
        Pong = 0x55
    }

    /// <summary>
    /// These values are written in decimal, unlike the hexadecimal codes in the other enums.
    /// </summary>
    enum eOperationCode
    {
        Purchase = 1,
        Refund = 2,
        Cancel = 9,
        FullReport = 1107,
        ShortReport = 1108,
        Reconciliation = 1111,
        Purchase_SBP = 26,
        ConnectionTest = 1113,
        CompletionLast = 1105,
        DeleteLast = 1106,
    }

    enum eExecOperationCode
    {
        CloseSession = 0x01,
        DeliveryOperationResult = 0x02,
        InitializationVectorChange = 0x07,
    }

    enum eCommandType
    {
        /// <summary>
        /// Zero marks an unrecognized frame type; the named frame types run from 0x81 to 0x87.
        /// </summary>
        Unknown = 0x00,
        SYN = 0x81,
        DATA = 0x82,
        ACK = 0x83,
        NAK = 0x84,
        FIN = 0x85,
        SYNACK = 0x86,
        IncrementTimeout = 0x87
    }
}
