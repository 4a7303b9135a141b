/*
 * Sends a parameterless command whose payload is only the integer Constants.ach(9) converted by
 * IntToBytes.
 */
using Melmebex.FiscalRegister.VikiPrint.Enums;


namespace Melmebex.FiscalRegister.VikiPrint.Commands
{
	class StatusRequestCommand : PrintCommand
	{
		public StatusRequestCommand()
            : base(eCommandType.getAmountsInCashRegister, ByteConversionExtensions.IntToBytes(Constants.ach(9), Constants.ach(0) != 0))
		{
		}
	}

}
