namespace Melmebex.Core.Helpers
{
    /// <summary>
    /// Имена драйверов устройств: значение совпадает с <c>Name</c> драйвера,
    /// которое сохраняется в Settings.SelectedFiscalRegister / SelectedBankProcessing
    /// </summary>
    public static class MagicConstants
    {
        #region Фискальные регистраторы

        public const string ShtrihM = "Штрих-М";
        public const string AtolViaService = "AtolViaService";
        public const string Mercury = "Меркурий";
        public const string VikiPrint = "Viki Print";

        #endregion

        #region Банковские терминалы

        public const string InPas = "ИнПас ПИН-пад (web-DLL)";
        public const string Selnevel = "Selnevel";
        public const string Syvenex = "IKSIS";
        public const string UCS = "UCS";
        public const string PBF = "PBF";
        public const string Sberbank = "Сбербанк";

        #endregion

        /// <summary>
        /// Эмулятор: одно имя и для ФР, и для банковского терминала
        /// </summary>
        public const string Emulator = "Банковский процессинг Эмулятор";
    }
}
