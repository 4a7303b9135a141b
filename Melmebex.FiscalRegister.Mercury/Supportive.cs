using System;
using Melmebex.FiscalRegister.Mercury.JsonDto;
using Melmebex.FiscalRegister.Mercury.Enums;
using Newtonsoft.Json;
using CheckInfo = Melmebex.FiscalRegister.Mercury.JsonDto.ShiftResponse;
using DateTimeConverterJson = Melmebex.FiscalRegister.Mercury.DateTimeReadConverter;
using eMercuryRegistrationReason = Melmebex.Core.Models.Fiscalization.RegistrationReason;
using FnInfo = Melmebex.FiscalRegister.Mercury.JsonDto.StatusResponse;
using FnModeInfo = global::KktModes;
using ShiftInfo = Melmebex.FiscalRegister.Mercury.JsonDto.ZReportStatusResponse;

namespace Melmebex.FiscalRegister.Mercury
{
    internal class ResponseKkmInfo : ResponseBase
    {
        /// <summary>
        /// Текущее время
        /// </summary>
        [JsonConverter(typeof(DateTimeConverterJson))]
        [JsonProperty(PropertyName = "dateTime")]
        public DateTime DateTime { get; set; }

        /// <summary>
        /// наличие бумаги (true – есть бумага)
        /// </summary>
        [JsonProperty(PropertyName = "paperPresence")]
        public bool PaperPresence { get; set; }

        /// <summary>
        /// Информация о смене
        /// </summary>
        [JsonProperty(PropertyName = "shiftInfo")]
        public ShiftInfo ShiftInfo { get; set; }

        /// <summary>
        /// Информация о последнем чеке
        /// </summary>
        [JsonProperty(PropertyName = "checkInfo")]
        public CheckInfo CheckInfo { get; set; }

        /// <summary>
        /// Информация о ФН
        /// </summary>
        [JsonProperty(PropertyName = "fnInfo")]
        public FnInfo FnInfo { get; set; }
    }


    internal class UnsentDocsInfo
    {
        /// <summary>
        /// Количество
        /// </summary>
        [JsonProperty(PropertyName = "qty")]
        public int Qty { get; set; }

        /// <summary>
        /// Номер первого документа
        /// </summary>
        [JsonProperty(PropertyName = "firstNum")]
        public int? FirstNum { get; set; }

        /// <summary>
        /// время первого документа
        /// </summary>
        [JsonProperty(PropertyName = "firstDateTime")]
        public DateTime? FirstDateTime { get; set; }
    }

    internal class ResponseRegistrationInfo : ResponseBase
    {
        /// <summary>
        /// true – зарегистрирована касса, false – касса не зарегистрирована
        /// </summary>
        [JsonProperty(PropertyName = "isRegistered")]
        public bool IsRegistered { get; set; }

        /// <summary>
        /// Информация о ККТ. Поле заполнено только в случае регистрации ККТ или перерегистрации ККТ.
        /// </summary>
        [JsonProperty(PropertyName = "registrationInfo")]
        public RegistrationInfo RegistrationInfo { get; set; }
    }




    internal class KktInfo
    {
        /// <summary>
        /// Регистрационный номер ККТ, присвоенный при регистрации
        /// </summary>
        [JsonProperty(PropertyName = "regNum")]
        public string RegNum { get; set; }

        /// <summary>
        /// Адрес установки ККТ
        /// </summary>
        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }

        /// <summary>
        /// Место установки ККТ
        /// </summary>
        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }

        /// <summary>
        /// Режимы работы ККТ
        /// </summary>
        [JsonProperty(PropertyName = "mode")]
        public KktModeInfo Mode { get; set; }
    }



    internal class OwnerInfo
    {
        /// <summary>
        /// Наименование организации - ИП
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// ИНН организации - ИП
        /// </summary>
        [JsonProperty(PropertyName = "inn")]
        public string Inn { get; set; }
    }

    internal class RegistrationInfo : RequestWithLogin
    {
        /// <summary>
        /// Дата и время регистрации
        /// </summary>
        [JsonConverter(typeof(DateTimeConverterJson))]
        [JsonProperty(PropertyName = "dateTime")]
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Информация о владельце
        /// </summary>
        [JsonProperty(PropertyName = "owner")]
        public OwnerInfo Owner { get; set; }

        /// <summary>
        /// Информация об ОФД
        /// </summary>
        [JsonProperty(PropertyName = "ofd")]
        public OfdInfo Ofd { get; set; }

        /// <summary>
        /// Информация о ККТ
        /// </summary>
        [JsonProperty(PropertyName = "kkt")]
        public KktInfo Kkt { get; set; }

        /// <summary>
        /// Системы налогообложения
        /// </summary>
        [JsonProperty(PropertyName = "taxSystem")]
        public int[] TaxSystem { get; set; }

        /// <summary>
        /// Признаки агента
        /// </summary>
        [JsonProperty(PropertyName = "agent")]
        public int[] Agent { get; set; }

        /// <summary>
        /// Адрес электронной почты отправителя чека
        /// </summary>
        [JsonProperty(PropertyName = "senderEmail")]
        public string SenderEmail { get; set; }

        /// <summary>
        /// Адрес сайта ФНС
        /// </summary>
        [JsonProperty(PropertyName = "siteFNS")]
        public string SiteFns { get; set; }

        /// <summary>
        /// Причина перерегистрации
        /// </summary>
        [JsonProperty(PropertyName = "reason")]
        public eMercuryRegistrationReason? Reason { get; set; }
    }

    internal class KktModeInfo
    {
        /// <summary>
        /// Шифрование (true-включено, false-не используется)
        /// </summary>
        [JsonProperty(PropertyName = "encryptData")]
        public bool EncryptData { get; set; }
        /// <summary>
        /// автономный режим (true-включено, false-не используется)
        /// </summary>
        [JsonProperty(PropertyName = "offline")]
        public bool Offline { get; set; }
        /// <summary>
        /// Для услуг (true-включено, false-не используется)
        /// </summary>
        [JsonProperty(PropertyName = "forService")]
        public bool ForService { get; set; }
        /// <summary>
        /// БСО (true-включено, false-не используется)
        /// </summary>
        [JsonProperty(PropertyName = "ASBSO")]
        public bool ASBSO { get; set; }
        /// <summary>
        /// Интернет (true-включено, false-не используется)
        /// </summary>
        [JsonProperty(PropertyName = "forInternet")]
        public bool ForInternet { get; set; }
        /// <summary>
        /// Автомат (true-включено, false-не используется)
        /// </summary>
        [JsonProperty(PropertyName = "automat")]
        public bool Automat { get; set; }
        /// <summary>
        /// Номер автомата
        /// </summary>
        [JsonProperty(PropertyName = "automatNum")]
        public string AutomatNum { get; set; }
        /// <summary>
        /// Подакцизные товары
        /// </summary>
        [JsonProperty(PropertyName = "forExcisableGoods")]
        public bool ForExcisableGoods { get; set; }
    }

    internal class RequestWithAuth
    {
        public RequestWithAuth()
        {
        }

        /// <summary>
        /// Ключ авторизации, полученный после успешной авторизации
        /// </summary>
        [JsonProperty(PropertyName = "sessionKey")]
        public string SessionKey { get; set; }

        /// <summary>
        /// Хэш авторизации. Вычисляется по формуле MD5(meta+sessionKey),
        /// где MD5 — функция хэширования, meta – токен авторизации, sessionKey — ключ авторизации, полученный после успешной авторизации
        /// </summary>
        [JsonProperty(PropertyName = "authHash")]
        public string AuthHash { get; set; }

        /// <summary>
        /// команда
        /// </summary>
        [JsonProperty(PropertyName = "command")]
        public string Command { get; set; }

    }


    internal class OfdInfo
    {
        /// <summary>
        /// Наименование ОФД
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// ИНН
        /// </summary>
        [JsonProperty(PropertyName = "inn")]
        public string Inn { get; set; }

        /// <summary>
        /// URL
        /// </summary>
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Порт
        /// </summary>
        [JsonProperty(PropertyName = "port")]
        public string Port { get; set; }
    }


    internal class RequestWithLogin : RequestWithAuth
    {
        private CashierInfo _cashierInfo;

        /// <summary>
        /// Информация о кассире
        /// </summary>
        [JsonProperty(PropertyName = "cashierInfo")]
        public CashierInfo CashierInfo {
            get { return this._cashierInfo; }
            set { this._cashierInfo = value; }
        }
    }


    internal class CashierInfo
    {
        /// <summary>
        /// кассир
        /// </summary>
        [JsonProperty(PropertyName = "cashierName")]
        public string CashierName { get; set; }

        /// <summary>
        /// ИНН  кассира
        /// </summary>
        [JsonProperty(PropertyName = "cashierINN")]
        public string CashierINN { get; set; }
    }

    internal class RequestWithLoginPayment : RequestWithLogin
    {
        private int _cash;

        /// <summary>
        /// количество (число)
        /// </summary>
        [JsonProperty(PropertyName = "cash")]
        public int Cash {
            get { return this._cash; }
            set { this._cash = value; }
        }
    }


    internal class RequestConnectionParameter : RequestWithAuth
    {
        /// <summary>
        /// Порт
        /// </summary>
        [JsonProperty(PropertyName = "portName")]
        public string Port { get; set; }
        /// <summary>
        /// Скорость порта
        /// </summary>
        [JsonProperty(PropertyName = "baudRate")]
        public int? BaudRate { get; set; }
        /// <summary>
        /// Логин для соединения
        /// </summary>
        [JsonProperty(PropertyName = "login")]
        public string Login { get; set; }
        /// <summary>
        /// Пароль для соединения
        /// </summary>
        [JsonProperty(PropertyName = "connectionPassword")]
        public string ConnectionPassword { get; set; }
        /// <summary>
        /// Модель ККТ (зарезервировано)
        /// </summary>
        [JsonProperty(PropertyName = "model")]
        public string ConnectionModel { get; set; }
    }


    internal class RequestWithLoginAndFlag : RequestWithLogin
    {
        private bool _printDoc;
        /// <summary>
        /// true – нужно дождаться печати документа перед завершением. false – нужно закончить выполнение запроса сразу после регистрации документа
        /// </summary>
        [JsonProperty(PropertyName = "printDoc")]
        public bool PrintDoc {
            get { return this._printDoc; }
            set { this._printDoc = value; }
        }

    }


    internal class RequestGtinCode : RequestWithAuth
    {
        /// <summary>
        /// Тип EAN кода
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "bcType")]
        public Enums.eMercuryBarcodeType BarcodeType { get; set; }

        /// <summary>
        /// Код коммерческого артикула
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }


    internal class RequestWithFiscalDocNum : RequestWithAuth
    {
        private uint _fiscalDocNum;

        /// <summary>
        /// Номер документа
        /// </summary>
        [JsonProperty(PropertyName = "fiscalDocNum")]
        public uint FiscalDocNum {
            get { return this._fiscalDocNum; }
            set { this._fiscalDocNum = value; }
        }
    }


    internal class RequestWithReportId : RequestWithAuth
    {
        /// <summary>
        /// Код отчёта
        /// </summary>
        [JsonProperty(PropertyName = "reportCode")]
        public int ReportCode { get; set; }
    }


    internal class RequestWithLoginAndText : RequestWithAuth
    {
        /// <summary>
        /// Текст, который будет напечатан
        /// </summary>
        [JsonProperty(PropertyName = "text")]
        public string Text { get; set; }

        /// <summary>
        /// Проверка состояния ККТ (флаг игнорирования признака «Не печатать»)
        /// </summary>
        [JsonProperty(PropertyName = "forcePrint")]
        public bool ForcePrint { get; set; }
    }


    internal class RequestWithLoginAndUpdateDate : RequestWithAuth
    {
        /// <summary>
        /// Дата и время
        /// </summary>
        [JsonProperty(PropertyName = "dateTime")]
        public DateTime DateTime { get; set; }
    }


    internal class Attribute
    {
        /// <summary>
        /// Название атрибута
        /// </summary>
        [JsonProperty(PropertyName = "attrName")]
        public string Name { get; set; }

        /// <summary>
        /// Значение атрибута
        /// </summary>
        [JsonProperty(PropertyName = "attrValue")]
        public string Value { get; set; }
    }

    internal class FnKktInfo
    {
        /// <summary>
        /// регистрационный номер ФН
        /// </summary>
        [JsonProperty(PropertyName = "regNum")]
        public string RegNum { get; set; }

        /// <summary>
        /// адрес места расчета
        /// </summary>
        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }

        /// <summary>
        /// место расчета
        /// </summary>
        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }

        /// <summary>
        /// Режимы ФН
        /// </summary>
        [JsonProperty(PropertyName = "mode")]
        public FnModeInfo Mode { get; set; }
    }
}
