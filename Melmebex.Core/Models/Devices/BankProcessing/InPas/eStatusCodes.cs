namespace Melmebex.Core.Models.Devices.BankProcessing.InPas
{
    /// <summary>
    /// Статус выполнения операции в ответе терминала ИнПас
    /// </summary>
    public enum eStatusCodes
    {
        /// <summary>Не определён</summary>
        Undefined = 0,
        /// <summary>Операция успешно завершена</summary>
        Ok = 1,
        /// <summary>Отказ</summary>
        Denied = 16,
        /// <summary>Операция прошла в оффлайне</summary>
        Connecting = 17,
        /// <summary>Нет связи с терминалом</summary>
        NoConnection = 34,
        /// <summary>Операция отменена</summary>
        OperationAborted = 53
    }
}
