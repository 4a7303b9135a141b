// Stand-in for the constants of the vendor library Atol.Drivers10.Fptr (the .NET wrapper of the ATOL
// driver 10), which cannot be had here: only the names the ATOL driver of Melmebex uses, with values of
// this stand-in's own. Parameter ids below 65536 are FFD tag numbers, as the driver passes them.
namespace Atol.Drivers10.Fptr
{
    public static class Constants
    {
        #region Настройки подключения

        public const string LIBFPTR_SETTING_MODEL = "Model";
        public const string LIBFPTR_SETTING_PORT = "Port";
        public const string LIBFPTR_SETTING_COM_FILE = "ComFile";
        public const string LIBFPTR_SETTING_BAUDRATE = "BaudRate";
        public const string LIBFPTR_SETTING_IPADDRESS = "IPAddress";
        public const string LIBFPTR_SETTING_IPPORT = "IPPort";

        public const int LIBFPTR_MODEL_ATOL_AUTO = 500;
        public const int LIBFPTR_PORT_COM = 0;
        public const int LIBFPTR_PORT_USB = 1;
        public const int LIBFPTR_PORT_TCPIP = 2;

        #endregion

        #region Параметры

        public const int LIBFPTR_PARAM_DATA_TYPE = 65536;
        public const int LIBFPTR_PARAM_FN_DATA_TYPE = 65537;
        public const int LIBFPTR_PARAM_JSON_DATA = 65538;
        public const int LIBFPTR_PARAM_DATE_TIME = 65539;
        public const int LIBFPTR_PARAM_SHIFT_STATE = 65540;
        public const int LIBFPTR_PARAM_SHIFT_NUMBER = 65541;
        public const int LIBFPTR_PARAM_SUM = 65542;
        public const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 65543;
        public const int LIBFPTR_PARAM_DOCUMENTS_COUNT = 65544;
        public const int LIBFPTR_PARAM_FN_STATE = 65545;
        public const int LIBFPTR_PARAM_REPORT_TYPE = 65546;
        public const int LIBFPTR_PARAM_REPORT_ELECTRONICALLY = 65547;
        public const int LIBFPTR_PARAM_RECEIPT_TYPE = 65548;
        public const int LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 65549;
        public const int LIBFPTR_PARAM_COMMODITY_NAME = 65550;
        public const int LIBFPTR_PARAM_PRICE = 65551;
        public const int LIBFPTR_PARAM_QUANTITY = 65552;
        public const int LIBFPTR_PARAM_TAX_TYPE = 65553;
        public const int LIBFPTR_PARAM_TAX_SUM = 65554;
        public const int LIBFPTR_PARAM_PAYMENT_TYPE = 65555;
        public const int LIBFPTR_PARAM_PAYMENT_SUM = 65556;
        public const int LIBFPTR_PARAM_TEXT = 65557;
        public const int LIBFPTR_PARAM_TEXT_WRAP = 65558;
        public const int LIBFPTR_PARAM_ALIGNMENT = 65559;
        public const int LIBFPTR_PARAM_BARCODE = 65560;
        public const int LIBFPTR_PARAM_BARCODE_TYPE = 65561;
        public const int LIBFPTR_PARAM_MARKING_CODE = 65562;
        public const int LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT = 65563;

        #endregion

        #region Запросы, отчёты, типы чеков

        public const int LIBFPTR_DT_RECEIPT_STATE = 1;
        public const int LIBFPTR_DT_DATE_TIME = 2;
        public const int LIBFPTR_DT_SHIFT_STATE = 3;
        public const int LIBFPTR_DT_CASH_SUM = 4;
        public const int LIBFPTR_DT_FN_INFO = 5;
        public const int LIBFPTR_DT_OFD_EXCHANGE_STATUS = 6;

        public const int LIBFPTR_RT_X = 1;
        public const int LIBFPTR_RT_FN_DOC_BY_NUMBER = 2;
        public const int LIBFPTR_RT_OFD_EXCHANGE_STATUS = 3;

        /// <summary>Типы чеков: продажа, возврат продажи, покупка, возврат покупки и их коррекции</summary>
        public static readonly string[] ReceiptTypes = { "sell", "sellReturn", "buy", "buyReturn", "sellCorrection", "buyCorrection", "buyReturnCorrection", "sellReturnCorrection" };

        #endregion

        #region Ошибки

        public const int LIBFPTR_OK = 0;
        public const int LIBFPTR_ERROR_CONNECTION_DISABLED = 1;
        public const int LIBFPTR_ERROR_NO_CONNECTION = 2;
        public const int LIBFPTR_ERROR_PORT_BUSY = 3;
        public const int LIBFPTR_ERROR_PORT_NOT_AVAILABLE = 4;
        public const int LIBFPTR_ERROR_INVALID_PARAM = 5;
        public const int LIBFPTR_ERROR_DENIED_IN_OPENED_SHIFT = 6;
        public const int LIBFPTR_ERROR_DENIED_IN_CLOSED_SHIFT = 7;
        public const int LIBFPTR_ERROR_SHIFT_EXPIRED = 8;
        public const int LIBFPTR_ERROR_DENIED_IN_OPENED_RECEIPT = 9;
        public const int LIBFPTR_ERROR_DENIED_IN_CLOSED_RECEIPT = 10;
        public const int LIBFPTR_ERROR_NOT_ENOUGH_MONEY = 11;
        public const int LIBFPTR_ERROR_PAYMENT_LESS_THAN_TOTAL = 12;
        public const int LIBFPTR_ERROR_DOCUMENT_NOT_FOUND = 13;
        public const int LIBFPTR_ERROR_FN_EXPIRED = 14;
        public const int LIBFPTR_ERROR_DENIED_IN_FISCAL_MODE = 15;
        public const int LIBFPTR_ERROR_NOT_SUPPORTED = 16;

        #endregion
    }

    public static class Libfptr10
    {
        public const int LIBFPTR_BT_EAN8 = 0;
        public const int LIBFPTR_BT_EAN13 = 1;
        public const int LIBFPTR_BT_CODE128 = 2;
        public const int LIBFPTR_BT_QR = 3;
        public const int LIBFPTR_BT_DATAMATRIX = 4;
    }
}
