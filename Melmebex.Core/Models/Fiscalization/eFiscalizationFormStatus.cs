namespace Melmebex.Core.Models.Fiscalization
{
    /// <summary>
    /// Статус заявки на регистрацию
    /// </summary>
    public enum eFiscalizationFormStatus
    {
        Undefined,
        Basic,
        Executed,
        Registered,
        Cancel,
        Stoped,
        Error,
        Created
    }
}
