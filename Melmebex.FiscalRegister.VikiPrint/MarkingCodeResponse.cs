using System;
using System.Text;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using NLog;

internal class MarkingCodeResponse
{
    #region Поля класса и методы доступа к ним
    /// <summary>
    /// Ответ, полученный от ККТ на запрос
    /// </summary>
    private FiscalMessage _response;

    /// <summary>
    /// Ответ, полученный от ККТ на запрос
    /// </summary>
    public FiscalMessage Response
    {
        get { return _response; }
        private set { _response = value; }
    }

    /// <summary>
    /// Код результат проверки МК или ТНО
    /// </summary>
    private int _code;

    /// <summary>
    /// Код результат проверки МК или ТНО
    /// </summary>
    public int Code
    {
        get { return _code; }
        set { _code = value; }
    }

    /// <summary>
    /// Результат проверки в сети ОФД
    /// </summary>
    private eMarkingCodeOnlineValidationResult _onlineValidationResult;

    /// <summary>
    /// Результат проверки в сети ОФД
    /// </summary>
    public eMarkingCodeOnlineValidationResult OnlineValidationResult
    {
        get { return _onlineValidationResult; }
        set { _onlineValidationResult = value; }
    }

    /// <summary>
    /// Причина ошибки проверки в сети ОФД, отсутствует в случае успешной проверки
    /// </summary>
    private Melmebex.FiscalRegister.VikiPrint.Enums.eMarkingCodeValidationFailedReason? _validationFailedReason;

    /// <summary>
    /// Причина ошибки проверки в сети ОФД, отсутствует в случае успешной проверки
    /// </summary>
    public Melmebex.FiscalRegister.VikiPrint.Enums.eMarkingCodeValidationFailedReason? ValidationFailedReason
    {
        get { return _validationFailedReason; }
        set { _validationFailedReason = value; }
    }

    /// <summary>
    /// Результат обработки запроса
    /// </summary>
    private eMarkingCodeRequestProcessingResult _requestProcessingResult;

    /// <summary>
    /// Результат обработки запроса
    /// </summary>
    public eMarkingCodeRequestProcessingResult RequestProcessingResult
    {
        get { return _requestProcessingResult; }
        set { _requestProcessingResult = value; }
    }

    /// <summary>
    /// Код обработки запроса
    /// </summary>
    private eRequestProcessingCode _requestProcessingCode;

    /// <summary>
    /// Код обработки запроса
    /// </summary>
    public eRequestProcessingCode RequestProcessingCode
    {
        get { return _requestProcessingCode; }
        set { _requestProcessingCode = value; }
    }

    /// <summary>
    /// Статус товара
    /// </summary>
    private eOISMGoodsStatusResponse _goodsStatus;

    /// <summary>
    /// Статус товара
    /// </summary>
    public eOISMGoodsStatusResponse GoodsStatus
    {
        get { return _goodsStatus; }
        set { _goodsStatus = value; }
    }
    #endregion

    public MarkingCodeResponse(FiscalMessage response)
    {
        Response = response;
        Initialize();
    }

    /// <summary>
    /// Заполнение свойств класса
    /// </summary>
    private void Initialize()
    {
        #region Преобразование ответа в количественное представление
        bool stop;
        do
        {
            stop = true;

            #region Проверки успешности ответа и размера пакета
            if (!Response.IsSuccess)
            {
                break;
            }

            if (Response.Data.Length < 8)
            {
                break;
            }
            #endregion

            #region Разбор полей ответа
            //Конвертируем входящий ответ в строку
            var response = Encoding.GetEncoding(
                    ResourceStrings.GetString(36531))
                    .GetString(Response.Data, 0, Response.Data.Length);

            //Разделяем строки данных
            var responseParts = response.Split((char)Constants.ach(105));

            if (responseParts.Length < 6)
            {
                break;
            }

            int val_int;
            //Код результата проверки
            if (!ToInt(responseParts[0], out val_int)) break;
            Code = val_int;

            //Результат проверки
            if (!ToInt(responseParts[1], out val_int)) break;
            OnlineValidationResult =
                (eMarkingCodeOnlineValidationResult)val_int;

            //Причина ошибки проверки
            if (!ToInt(responseParts[2], out val_int)) break;
            ValidationFailedReason =
                (Melmebex.FiscalRegister.VikiPrint.Enums.eMarkingCodeValidationFailedReason)val_int;

            //Результат обработки запроса
            if (!ToInt(responseParts[3], out val_int)) break;
            RequestProcessingResult =
                (eMarkingCodeRequestProcessingResult)val_int;

            //Код обработки запроса
            if (!ToInt(responseParts[4], out val_int)) break;
            RequestProcessingCode =
                (eRequestProcessingCode)val_int;

            //Статус товара
            if (!ToInt(responseParts[5], out val_int)) break;
            GoodsStatus =
                (eOISMGoodsStatusResponse)val_int;

            #endregion
        }
        while (!stop);
        #endregion
    }

    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Конвертирование в Int
    /// и логгирование попытки конвертирования
    /// </summary>
    /// <param name="source">Исходное значение</param>
    /// <param name="result">Результат преобразования</param>
    /// <returns></returns>
    private bool ToInt(string source, out int result)
    {
        if (int.TryParse(source, out result))
        {
            return true;
        }
        else
        {
            logger.Warn(ResourceStrings.GetString(34491) +
                (string.IsNullOrEmpty(source) ? ResourceStrings.GetString(34552) : source) +
                ResourceStrings.GetString(34371)
                );
        }

        return false;
    }

    public override string ToString()
    {
        return string.Format(ResourceStrings.GetString(34402), Response) +
            string.Format(ResourceStrings.GetString(34742), Code) +
            string.Format(ResourceStrings.GetString(34784), OnlineValidationResult) +
            string.Format(ResourceStrings.GetString(34590), ValidationFailedReason) +
            string.Format(ResourceStrings.GetString(34663), RequestProcessingResult) +
            string.Format(ResourceStrings.GetString(33935), RequestProcessingCode) +
            string.Format(ResourceStrings.GetString(33954), GoodsStatus);
    }
}
