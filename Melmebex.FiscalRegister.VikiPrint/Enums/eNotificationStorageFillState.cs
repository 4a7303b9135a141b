/*
 * These are the bands of how full notification storage is, from under 50 up to Full.
 */
namespace Melmebex.FiscalRegister.VikiPrint.Enums
{
	public enum eNotificationStorageFillState
	{
		LessThan50 = 0,
		From50to80 = 1,
		From80to90 = 2,
		MoreThan90 = 3,
		Full = 4,
	}
}
