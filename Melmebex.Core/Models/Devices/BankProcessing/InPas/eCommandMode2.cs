namespace Melmebex.Core.Models.Devices.BankProcessing.InPas
{
    /// <summary>
    /// Вид отчёта по смене (CommandMode2 администраторской команды ИнПас)
    /// </summary>
    public enum eCommandMode2
    {
        /// <summary>Отчёт по текущей смене</summary>
        Scheduled = 20,
        /// <summary>Отчёт по закрытой смене</summary>
        Needed = 21
    }
}
