namespace Melmebex.Core.Enums
{
    /// <summary>
    /// Статус выполнения удалённой команды
    /// </summary>
    public enum eCommandStatus
    {
        Success,
        Error,
        Failed
    }
}
