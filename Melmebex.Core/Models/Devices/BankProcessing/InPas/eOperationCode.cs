namespace Melmebex.Core.Models.Devices.BankProcessing.InPas
{
    /// <summary>
    /// Код операции SA-пакета ИнПас (те же коды, что в протоколе PBF)
    /// </summary>
    public enum eOperationCode
    {
        /// <summary>Оплата</summary>
        Sale = 1,
        /// <summary>Отмена операции</summary>
        Cancel = 4,
        /// <summary>Запрос информации о терминале</summary>
        Info = 26,
        /// <summary>Возврат</summary>
        Refund = 29,
        /// <summary>Сверка итогов (закрытие смены)</summary>
        CloseBatch = 59,
        /// <summary>Отчёт по смене (администраторская команда)</summary>
        MerchantReport = 63
    }
}
