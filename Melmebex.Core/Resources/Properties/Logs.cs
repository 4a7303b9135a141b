namespace Melmebex.Core.Resources.Properties
{
    /// <summary>
    /// Тексты журнала операций с устройствами
    /// </summary>
    public static class Logs
    {
        public const string TracingErrorWhileClosingDocument = "Ошибка выполнения операции ФР";
        public const string WaitForPrinting = "ожидание окончания печати";
    }
}
