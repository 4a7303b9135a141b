/*
 * Codes 0 to 4 give why a marking code check failed, where 0 means success.
 */
namespace Melmebex.FiscalRegister.VikiPrint.Enums
{
	public enum eMarkingCodeValidationFailedReason
	{
		Success = 0,
		IncorrectMarkingCodeType = 1,
		MarkingCodeDoesnotContainKey = 2,
		Missing91or92TagsOrIncorrectFormat = 3,
		InternalFnError = 4,
	}
}
