namespace Melmebex.FiscalRegister.ShtrihM
{
    public partial class ShtrihMFiscalRegister
    {
        #region Constants

        /// <summary>Название устройства</summary>
        public const string ShtrihM_DEVICE_NAME = Melmebex.Core.Helpers.MagicConstants.ShtrihM;

        /// <summary>Ошибка: драйвер не создан</summary>
        private const string SHTRIH_M_DRIVER_ERROR = "Драйвер ККТ Штрих-М не загружен";

        #endregion Constants
    }
}
