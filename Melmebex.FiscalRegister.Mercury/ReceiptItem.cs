/*
 * Defines the data shapes that Newtonsoft.Json serializes for one receipt line sent to the fiscal
 * register, plus two DateTime converters. ReceiptItem holds the product, price, tax and payment
 * fields. It nests a ReceiptItemAgent under "agent" and a MarkingCodeInfo under "mcInfo", and
 * MarkingCodeInfo in turn nests a FractionalPart under "part". Each JSON key comes from a
 * JsonProperty attribute, not from the C# name. The classes only hold values; nothing here
 * validates or computes them, so callers must fill in consistent data.
 */
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.FiscalRegister.Mercury.Enums;
using System;
using ePaymentMethod = Melmebex.Core.Enums.Devices.FiscalRegister.ePaymentMethodType;
using eTaxType = Melmebex.FiscalRegister.Mercury.Enums.eTaxType;
using ReceiptItemBase = Melmebex.FiscalRegister.Mercury.RequestWithAuth;

namespace Melmebex.FiscalRegister.Mercury
{
    /// <summary>
    /// Inherits RequestWithAuth through the ReceiptItemBase alias, so an item serializes
    /// RequestWithAuth's public members next to its own.
    /// </summary>
    internal class ReceiptItem : ReceiptItemBase
    {
        /// <summary>
        /// String fields start as null and, under Newtonsoft's default NullValueHandling, are
        /// written as JSON null rather than omitted.
        /// </summary>
        private string _nomenclatureCode;
        private string _markingCode;
        private string _productName;
        /// <summary>
        /// Qty and Price are int while Sum is long, so a total above int.MaxValue (2,147,483,647)
        /// still fits; nothing here derives Sum from Qty and Price, so the caller must set it.
        /// </summary>
        private int _qty;
        private int _measureUnit;
        /// <summary>
        /// The default section is read from ConstantPool when the object is built, so an item whose
        /// caller never sets Section still sends that value.
        /// </summary>
        private int _section = ConstantPool.GetInt32(2);
        /// <summary>
        /// Has no initializer, so TaxCode serializes as the eTaxType member whose value is zero
        /// unless the caller assigns it.
        /// </summary>
        private eTaxType _taxCode;
        /// <summary>
        /// The default is an int from ConstantPool cast to the enum; the cast does not check that
        /// the int is a defined member.
        /// </summary>
        private ePaymentMethod _paymentFormCode = (ePaymentMethod)ConstantPool.GetInt32(0);
        /// <summary>
        /// Same cast-from-ConstantPool default as PaymentFormCode, applied to the payment-object
        /// enum.
        /// </summary>
        private ePaymentObject _productTypeCode = (ePaymentObject)ConstantPool.GetInt32(2);
        private string _countryOfOrigin;
        private string _customsDeclaration;
        private string _additionalAttribute;
        private int _price;
        private long _sum;
        private int _exciseAmount;
        private string _addInfo;
        /// <summary>
        /// Agent and McInfo stay null until assigned, so a plain item sends null for "agent" and
        /// "mcInfo" unless serializer settings drop nulls.
        /// </summary>
        private ReceiptItemAgent _agent;
        private MarkingCodeInfo _mcInfo;

        /// <summary>
        /// Номенклатурный код
        /// </summary>
        [Newtonsoft.Json.JsonProperty("nomenclatureCode")]
        public string NomenclatureCode { get => _nomenclatureCode; set => _nomenclatureCode = value; }

        /// <summary>
        /// КИ
        /// </summary>
        [Newtonsoft.Json.JsonProperty("markingCode")]
        public string MarkingCode { get => _markingCode; set => _markingCode = value; }

        /// <summary>
        /// Название товара
        /// </summary>
        [Newtonsoft.Json.JsonProperty("productName")]
        public string ProductName { get => _productName; set => _productName = value; }

        /// <summary>
        /// Кол-во
        /// </summary>
        [Newtonsoft.Json.JsonProperty("qty")]
        public int Qty { get => _qty; set => _qty = value; }

        /// <summary>
        /// Единица измерения
        /// </summary>
        [Newtonsoft.Json.JsonProperty("measureUnit")]
        public int MeasureUnit { get => _measureUnit; set => _measureUnit = value; }

        /// <summary>
        /// Раздел
        /// </summary>
        [Newtonsoft.Json.JsonProperty("section")]
        public int Section { get => _section; set => _section = value; }

        /// <summary>
        /// Ставка НДС
        /// </summary>
        [Newtonsoft.Json.JsonProperty("taxCode")]
        public eTaxType TaxCode { get => _taxCode; set => _taxCode = value; }

        /// <summary>
        /// Способ расчета
        /// </summary>
        [Newtonsoft.Json.JsonProperty("paymentFormCode")]
        public ePaymentMethod PaymentFormCode { get => _paymentFormCode; set => _paymentFormCode = value; }

        /// <summary>
        /// Признак предмета расчета
        /// </summary>
        [Newtonsoft.Json.JsonProperty("productTypeCode")]
        public ePaymentObject ProductTypeCode { get => _productTypeCode; set => _productTypeCode = value; }

        /// <summary>
        /// Страна происхождения
        /// </summary>
        [Newtonsoft.Json.JsonProperty("countryOfOrigin")]
        public string CountryOfOrigin { get => _countryOfOrigin; set => _countryOfOrigin = value; }

        /// <summary>
        /// Номер декларации изготовителя
        /// </summary>
        [Newtonsoft.Json.JsonProperty("customsDeclaration")]
        public string CustomsDeclaration { get => _customsDeclaration; set => _customsDeclaration = value; }

        /// <summary>
        /// Дополнительный реквизит предмета расчета
        /// </summary>
        [Newtonsoft.Json.JsonProperty("additionalAttribute")]
        public string AdditionalAttribute { get => _additionalAttribute; set => _additionalAttribute = value; }

        /// <summary>
        /// Цена
        /// </summary>
        [Newtonsoft.Json.JsonProperty("price")]
        public int Price { get => _price; set => _price = value; }

        /// <summary>
        /// Итоговая цена
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sum")]
        public long Sum { get => _sum; set => _sum = value; }

        /// <summary>
        /// Сумма акциза
        /// </summary>
        [Newtonsoft.Json.JsonProperty("exciseAmount")]
        public int ExciseAmount { get => _exciseAmount; set => _exciseAmount = value; }

        /// <summary>
        /// Дополнительные признаки
        /// </summary>
        [Newtonsoft.Json.JsonProperty("addInfo")]
        public string AddInfo { get => _addInfo; set => _addInfo = value; }

        /// <summary>
        /// Посреднические реквизиты
        /// </summary>
        [Newtonsoft.Json.JsonProperty("agent")]
        public ReceiptItemAgent Agent { get => _agent; set => _agent = value; }

        /// <summary>
        /// Реквизиты маркированного товара
        /// </summary>
        [Newtonsoft.Json.JsonProperty("mcInfo")]
        public MarkingCodeInfo McInfo { get => _mcInfo; set => _mcInfo = value; }
    }

    /// <summary>
    /// АТРИБУТЫ ПОСРЕДНИКА, УЧАСТВОВАВШЕГО В РАСЧЕТАХ
    /// </summary>
    internal class ReceiptItemAgent
    {
        /// <summary>
        /// Code is an int, so an unset agent sends 0 rather than leaving the key out.
        /// </summary>
        private int _code;
        private string _payingOp;
        /// <summary>
        /// The phone fields are string arrays and serialize as JSON arrays, which allows several
        /// numbers per role; a null array is written as null.
        /// </summary>
        private string[] _payingPhone;
        private string _transfName;
        /// <summary>
        /// The backing field is _transfInn, but the property and the JSON key both use "INN" in
        /// capitals ("transfINN"), as supplierINN does.
        /// </summary>
        private string _transfInn;
        private string _transfAddress;
        private string[] _transfPhone;
        private string[] _operatorPhone;
        private string[] _supplierPhone;
        private string _supplierInn;
        private string _supplierName;

        /// <summary>
        /// Код поставщика платежного агента
        /// </summary>
        [Newtonsoft.Json.JsonProperty("code")]
        public int Code { get => _code; set => _code = value; }

        /// <summary>
        /// Операции, выполняемые платежным агентом
        /// </summary>
        [Newtonsoft.Json.JsonProperty("payingOp")]
        public string PayingOp { get => _payingOp; set => _payingOp = value; }

        /// <summary>
        /// Телефоны платежного агента
        /// </summary>
        [Newtonsoft.Json.JsonProperty("payingPhone")]
        public string[] PayingPhone { get => _payingPhone; set => _payingPhone = value; }

        /// <summary>
        /// Наименование поставщика перевода
        /// </summary>
        [Newtonsoft.Json.JsonProperty("transfName")]
        public string TransfName { get => _transfName; set => _transfName = value; }


        /// <summary>
        /// ИНН поставщика перевода
        /// </summary>
        [Newtonsoft.Json.JsonProperty("transfINN")]
        public string TransfINN { get => _transfInn; set => _transfInn = value; }

        /// <summary>
        /// Адрес поставщика перевода
        /// </summary>
        [Newtonsoft.Json.JsonProperty("transfAddress")]
        public string TransfAddress { get => _transfAddress; set => _transfAddress = value; }

        /// <summary>
        /// Телефон поставщика перевода
        /// </summary>
        [Newtonsoft.Json.JsonProperty("transfPhone")]
        public string[] TransfPhone { get => _transfPhone; set => _transfPhone = value; }

        /// <summary>
        /// Телефон оператора по приему платежей
        /// </summary>
        [Newtonsoft.Json.JsonProperty("operatorPhone")]
        public string[] OperatorPhone { get => _operatorPhone; set => _operatorPhone = value; }

        /// <summary>
        /// Телефон поставщика
        /// </summary>
        [Newtonsoft.Json.JsonProperty("supplierPhone")]
        public string[] SupplierPhone { get => _supplierPhone; set => _supplierPhone = value; }

        /// <summary>
        /// ИНН поставщика
        /// </summary>
        [Newtonsoft.Json.JsonProperty("supplierINN")]
        public string SupplierInn { get => _supplierInn; set => _supplierInn = value; }

        /// <summary>
        /// Наименование поставщика
        /// </summary>
        [Newtonsoft.Json.JsonProperty("supplierName")]
        public string SupplierName { get => _supplierName; set => _supplierName = value; }
    }

    /// <summary>
    /// Marking-code details for one item. Mc is stored separately from ReceiptItem.MarkingCode, and
    /// nothing here keeps the two in sync.
    /// </summary>
    internal class MarkingCodeInfo
    {
        private string _mc;
        private string _ean;
        /// <summary>
        /// ProcessingMode and PlannedStatus are plain ints that default to 0; no range is enforced
        /// here.
        /// </summary>
        private int _processingMode;
        private int _plannedStatus;
        /// <summary>
        /// The fractional-part details serialize under "part" and stay null until set.
        /// </summary>
        private FractionalPart _part;

        /// <summary>
        /// Код маркированного товара
        /// </summary>
        [Newtonsoft.Json.JsonProperty("mc")]
        public string Mc { get => _mc; set => _mc = value; }

        /// <summary>
        /// EAN-код единицы товара
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ean")]
        public string Ean { get => _ean; set => _ean = value; }

        /// <summary>
        /// Режим обработки
        /// </summary>
        [Newtonsoft.Json.JsonProperty("processingMode")]
        public int ProcessingMode { get => _processingMode; set => _processingMode = value; }

        /// <summary>
        /// Плановый статус
        /// </summary>
        [Newtonsoft.Json.JsonProperty("plannedStatus")]
        public int PlannedStatus { get => _plannedStatus; set => _plannedStatus = value; }

        /// <summary>
        /// Раздробленный товар
        /// </summary>
        [Newtonsoft.Json.JsonProperty("part")]
        public FractionalPart Part { get => _part; set => _part = value; }
    }

    /// <summary>
    /// A DateTime converter that only does real work when reading; its WriteJson body is empty.
    /// </summary>
    internal class DateTimeReadConverter : Newtonsoft.Json.JsonConverter
    {
        /// <summary>
        /// Matches exactly typeof(DateTime), so DateTime? properties are not handled by this
        /// converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime);
        }

        /// <summary>
        /// Newtonsoft calls WriteJson only when CanWrite is true; here that depends on whether the
        /// ConstantPool value is nonzero, and when it is false the serializer writes dates its own
        /// way.
        /// </summary>
        public override bool CanWrite => ConstantPool.GetInt32(5) != 0;

        /// <summary>
        /// Converts the token's value to text and parses it with DateTime.Parse under the current
        /// culture. If the reader has already produced a DateTime, it is turned back into a string
        /// with ToString, which drops fractional seconds before the value is parsed again.
        /// </summary>
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            try
            {
                // A JSON null leaves reader.Value null, so ToString throws and control reaches the
                // catch below.
                return DateTime.Parse(reader.Value.ToString());
            }
            catch (Exception)
            {
                // Any parse failure or null value becomes DateTime.MinValue instead of an
                // exception, so callers must treat MinValue as meaning no usable date.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Has an empty body, so if CanWrite is true a DateTime handled here produces no output
        /// from this method.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
        }
    }
    internal partial class DateTimeWriteConverter : Newtonsoft.Json.JsonConverter
    {
        /// <summary>
        /// Applies to the same exact DateTime type as the read converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime);
        }

        /// <summary>
        /// Uses the same ConstantPool-based CanWrite switch as DateTimeReadConverter.
        /// </summary>
        public override bool CanWrite => ConstantPool.GetInt32(5) != 0;

        /// <summary>
        /// Has an empty body in this class as well.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
        }
    }
}
