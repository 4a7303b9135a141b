/*
 * Current state report command with no fields of its own.
 */
namespace Melmebex.Core.Models.RemoteCommands.Responses
{
    /// <summary>
    /// Carries only the cashier and base command fields it inherits.
    /// </summary>
    public class CurrentStateReportResponse : CashierInfoBase
    {
    }
}
