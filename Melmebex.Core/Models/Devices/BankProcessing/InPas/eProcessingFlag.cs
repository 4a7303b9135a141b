namespace Melmebex.Core.Models.Devices.BankProcessing.InPas
{
    /// <summary>
    /// Этап двухфазной операции ИнПас: авторизация и её завершение (подтверждение)
    /// </summary>
    public enum eProcessingFlag
    {
        /// <summary>Авторизация оплаты</summary>
        CardAuthorization = 1,
        /// <summary>Завершение авторизованной оплаты</summary>
        CardAuthorizedComplition = 2,
        /// <summary>Авторизация возврата</summary>
        CardAuthorizedCompletionReversal = 3,
        /// <summary>Завершение возврата</summary>
        CardAuthorizationReversal = 4
    }
}
