/*
 * The states 0 to 4 of a marking code check run from Blocked to AnswerReceived.
 */
namespace Melmebex.FiscalRegister.VikiPrint.Enums
{
	public enum eMarkingCodeValidationState
	{
		Blocked = 0,
		NoMarkingCode = 1,
		Transferred = 2,
		RequestGenerated = 3,
		AnswerReceived = 4,
	}
}
