namespace Melmebex.Core.Devices.Interfaces
{
    /// <summary>
    /// Банковский терминал
    /// </summary>
    public interface IBankProcessing
    {
        string Name { get; }

        bool InProgress { get; }
    }
}
