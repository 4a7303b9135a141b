namespace Melmebex.FiscalRegister.ShtrihM
{
    /// <summary>
    /// Теги фискального документа, читаемые при поиске чека
    /// </summary>
    internal static class ReceiptTags
    {
        public const int TotalAmount = 1020;
        public const int CashAmount = 1031;
        public const int CardAmount = 1081;
        public const int PrepaidAmount = 1215;
        public const int CreditAmount = 1216;
        public const int OtherAmount = 1217;
        public const int ShiftNumber = 1038;
        public const int FdDateTime = 1012;
        public const int FdNumber = 1040;
        public const int DocNumberInShift = 1042;
        public const int FD = 1077;
        public const int InputData = 1084;
        public const int CommandId = 1086;
    }
}
