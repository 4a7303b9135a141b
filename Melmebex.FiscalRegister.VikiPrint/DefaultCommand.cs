/*
 * Sends an FSFlashStorage command whose whole payload is 0 passed through IntToBytes.
 */
using Melmebex.FiscalRegister.VikiPrint.Enums;

internal class DefaultCommand : PrintCommand
    {
    public DefaultCommand()
        : base(
        eCommandType.FSFlashStorage,
        ByteConversionExtensions.IntToBytes(0, false))
    {
    }
}
