using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NLog;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Languages;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands.Requests;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Melmebex.Core.Helpers
{
    public static class Extensions
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static string entryAssemblyDirectory;
        private static readonly object entryAssemblyLock = new object();

        #region Сериализация в JSON
        public static string ToJson(this object value, bool ignoreNullValues = false, bool ignoreDefaultValue = false, bool autoTypeNameHandling = false, bool enumAsString = true)
        {
            var settings = new JsonSerializerSettings()
            {
                NullValueHandling = (ignoreNullValues) ? NullValueHandling.Ignore : NullValueHandling.Include,
                DefaultValueHandling = (ignoreDefaultValue) ? DefaultValueHandling.Ignore : DefaultValueHandling.Include,
                TypeNameHandling = (autoTypeNameHandling) ? TypeNameHandling.Auto : TypeNameHandling.None,
                Converters = enumAsString ? new List<JsonConverter>() { new StringEnumConverter() } : null,
                ContractResolver = ShouldSerializeContractResolver.Instance
            };

            return JsonConvert.SerializeObject(value, Formatting.Indented, settings);
        }
        #endregion

        #region Десериализация из JSON
        public static T JsonToObject<T>(this string json, bool useAutoTypeNameHandling = false, bool ignoreNullValueHandling = false, bool ignoreDefaultValueHandling = false)
        {
            T result = default(T);

            try
            {
                var settings = new JsonSerializerSettings()
                {
                    TypeNameHandling = (useAutoTypeNameHandling) ? TypeNameHandling.Auto : TypeNameHandling.None,
                    NullValueHandling = (ignoreNullValueHandling) ? NullValueHandling.Ignore : NullValueHandling.Include,
                    DefaultValueHandling = (ignoreDefaultValueHandling) ? DefaultValueHandling.Ignore : DefaultValueHandling.Include
                };

                result = JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, string.Format(Localization.CorruptedJsonMsg, json, typeof (T)));
            }

            return result;
        }
        #endregion

        #region Расширения для строк
        /// <summary>
        /// Переводит первый символ строки в верхний регистр
        /// </summary>
        /// <param name="str">Строка для преобразования</param>
        /// <returns>Результат преобразования</returns>
        public static string FirstLetterToUpper(this string str) =>
            str?.Length > 1 ? char.ToUpper(str[0]) + str.Substring(1) : str?.ToUpper();

        /// <summary>
        /// Переводит строку в Base64
        /// </summary>
        /// <param name="text">Строка для преобразования</param>
        /// <returns>Результат преобразования</returns>
        public static string ConvertToBase64(this string text) => !string.IsNullOrEmpty(text) ? Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) : text;

        /// <summary>
        /// Нарезать строку на кусочки
        /// </summary>
        /// <param name="str">Строка для нарезки</param>
        /// <param name="chunkSize">Длина кусков</param>
        /// <param name="shrinkByNewLine">Обрезать по последнему переводу строки в куске</param>
        /// <returns></returns>
        public static IEnumerable<string> WholeChunks(this string str, int chunkSize, bool shrinkByNewLine = true)
        {
            int length;
            for (int i = 0; i < str.Length; i += length)
            {
                var part = str.Substring(i, Math.Min(chunkSize, str.Length - i));
                var lastNewLine = part.LastIndexOf('\n');

                if (lastNewLine > 0 && shrinkByNewLine)
                {
                    length = lastNewLine + 1;
                    yield return part.Substring(0, lastNewLine);
                }
                else
                {
                    length = chunkSize;
                    yield return part;
                }
            }
        }

        /// <summary>
        /// Разбивает текст на строки по maxLineChars штук в одной строке в соответствии с <paramref name="wrapType"/>
        /// </summary>
        /// <param name="text"></param>
        /// <param name="maxLineChars"></param>
        /// <param name="wrapType"></param>
        /// <returns></returns>
        public static IEnumerable<string> WrapStringByLines(this string text, int maxLineChars, eWrapType wrapType)
        {
            string delimiter;
            List<string> words;

            if (wrapType == eWrapType.ByLetters)
            {
                delimiter = string.Empty;
                words = text.ToCharArray().Select(c => c.ToString()).ToList();
            }
            else
            {
                delimiter = " ";
                words = text.Split(' ').ToList();
            }

            var line = words.FirstOrDefault();
            if (line == null)
            {
                yield return string.Empty;
                yield break;
            }

            foreach (var word in words.Skip(1))
            {
                var newLine = line + delimiter + word;

                if (newLine.Length > maxLineChars)
                {
                    yield return line;
                    line = word;
                }
                else
                {
                    line = newLine;
                }
            }

            yield return line;
        }

        public static string AlignText(this string text, eAlignType alignType, int charsPerLine)
        {
            if (string.IsNullOrEmpty(text)) return text;

            switch (alignType)
            {
                case eAlignType.Left:
                    return text.PadRight(charsPerLine);
                case eAlignType.Center:
                    var difference = charsPerLine - text.Length;
                    var startPoint = (difference / 2) + text.Length;
                    return text.PadLeft(startPoint).PadRight(charsPerLine);
                case eAlignType.Right:
                    return text.PadLeft(charsPerLine);
                default:
                    return text;
            }
        }

        public static string FirstCharToLowerCase(this string str)
        {
            if (string.IsNullOrEmpty(str) || char.IsLower(str[0]))
                return str;

            return char.ToLower(str[0]) + str.Substring(1);
        }

        public static IEnumerable<Exception> GetInnerExceptions(this Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");

            var innerException = ex;
            do
            {
                yield return innerException;
                innerException = innerException.InnerException;
            }
            while (innerException != null);
        }

        public static Exception GetInnermostException(this Exception e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            while (e.InnerException != null)
                e = e.InnerException;

            return e;
        }

        public static int IndexOfAny(this string value, params string[] targets)
        {
            var index = -1;

            if (targets == null || targets.Length == 0)
                return index;

            foreach (var target in targets)
            {
                var found = value.IndexOf(target, 0, index > -1 ? Math.Min(index + target.Length - 1, value.Length) : value.Length);
                if (index == -1) index = found;
                else if (found >= 0 && found < index) index = found;

                if (index == 0) break;
            }

            return index;
        }

        public static string ToLogString<TKey, TValue>(this IDictionary<TKey, TValue> dictionary) =>
            (!dictionary?.Any() ?? true)
                ? Localization.NoValueMsg
                : " [" + string.Join(", ", dictionary
                      .Select(p => $"{p.Key?.ToString()}: {p.Value?.ToString()}")
                      .ToArray()) + "]";
        #endregion

        #region Расчет НДС
        public static decimal CalculateTax(this decimal price, decimal quantity, eTaxType tax)
        {
            decimal result;
            var costTotal = Math.Round(price * quantity, 2, MidpointRounding.AwayFromZero);

            switch (tax)
            {
                case eTaxType.Vat110:
                case eTaxType.Vat10:
                    result = (costTotal / 110) * 10;
                    break;
                case eTaxType.Vat120:
                case eTaxType.Vat20:
                    result = (costTotal / 120) * 20;
                    break;
                case eTaxType.Vat0:
                case eTaxType.VatNo:
                case eTaxType.Department:
                    result = costTotal;
                    break;
                default:
                    result = 0;
                    break;
            }

            logger.Debug(@"Расчет налога:
 Цена - {0}, кол-во - {1}, ставка НДС - {2};
 Стоимость позиции в чеке - {3}", price, quantity, tax, result);
            return Math.Round(result, 2, MidpointRounding.AwayFromZero);
        }

        public static byte[] HEXStringToByteArray(this string hex) =>
            Enumerable
                .Range(0, (hex = hex?.Replace(" ", string.Empty)).Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        #endregion

        #region Строки, пути
        public static string Truncate(this string value, int maxLength) => string.IsNullOrEmpty(value)
            ? value
            : value.Length > maxLength
                ? value.Substring(0, maxLength)
                : value;


        public static string GetFullPath(this string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return filename;

            if (Path.IsPathRooted(filename))
                return filename;

            if (!string.IsNullOrEmpty(entryAssemblyDirectory))
                return Path.GetFullPath(Path.Combine(entryAssemblyDirectory ?? Environment.CurrentDirectory, filename));

            lock (entryAssemblyLock)
            {
                if (!string.IsNullOrEmpty(entryAssemblyDirectory))
                    return Path.GetFullPath(Path.Combine(entryAssemblyDirectory ?? Environment.CurrentDirectory, filename));

                Assembly entryAssembly = Assembly.GetEntryAssembly();
                string entryAssemblyLocation = entryAssembly?.Location;
                if (!string.IsNullOrEmpty(entryAssemblyLocation))
                {
                    entryAssemblyDirectory = Path.GetDirectoryName(entryAssemblyLocation);
                }
            }

            return Path.GetFullPath(Path.Combine(entryAssemblyDirectory ?? Environment.CurrentDirectory, filename));
        }
        #endregion
        #region Выбор способа расчета
        /// <summary>
        /// Возвращает способ расчёта согласно устаровшему значению <see cref="ePaymentObject"/>
        /// </summary>
        /// <param name="currentPaymentObject"></param>
        /// <param name="is12ffdOrHigher"></param>
        /// <returns></returns>
        public static ePaymentObject GetPaymentObjectByCurrentFFD(this ePaymentObject currentPaymentObject, bool is12ffdOrHigher)
        {
            if (!is12ffdOrHigher)
                return currentPaymentObject;

            switch (currentPaymentObject)
            {
                case ePaymentObject.Product:
                case ePaymentObject.Wager:
                    {
                        return ePaymentObject.ProductSale;
                    }
                case ePaymentObject.ProductNoMarking:
                case ePaymentObject.WagerNoMarking:
                    {
                        return ePaymentObject.ProductSaleNoMarking;
                    }
                default:
                    return currentPaymentObject;
            }
        }
        #endregion

        #region Системы налогообложения
        /// <summary>
        /// Объединение <paramref name="taxationTypes"/> в <see cref="eTaxationType"/> с поддержкой Flags
        /// </summary>
        public static eTaxationType TaxationTypesArrayToFlags(this eTaxationType[] taxationTypes)
        {
            if (taxationTypes == null)
                return (eTaxationType)0;

            var result = (eTaxationType)0;

            foreach (var taxationType in taxationTypes)
            {
                result |= taxationType;
            }

            return result;
        }
        #endregion

        #region ИНН
        /// <summary>
        /// Получить корректный ИНН, удалив ведущие нули
        /// </summary>
        /// <param name="inn"></param>
        /// <returns></returns>
        public static string GetCorrectINN(this string inn)
        {
            if (IsINN(inn))
                return inn;

            var correctInn = inn;
            while (correctInn.Length > 10 && correctInn.StartsWith("0"))
            {
                correctInn = correctInn.Substring(1, correctInn.Length - 1);

                if (IsINN(correctInn))
                    return correctInn;
            }

            return inn;
        }
        #endregion

        #region Маркировка
        /// <summary>
        /// Обрезать идентификатор упаковки маркированной продукции
        /// </summary>
        /// <param name="mark"></param>
        /// <returns></returns>
        public static string CutMarkingCode(this string mark)
        {
            if (string.IsNullOrEmpty(mark))
                return mark;

            var secondParam = mark.IndexOf((char)29); // GS
            if (secondParam != -1)
                return mark.Substring(0, secondParam + 1);

            return mark.Length > 31 ? mark.Substring(0, 31) : mark;
        }
        #endregion

        #region Проверка ИНН
        public static bool IsINN(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            try
            {
                long.Parse(value);
            }
            catch
            {
                return false;
            }

            switch (value.Length)
            {
                case 10:
                    {
                        int k;
                        try
                        {
                            k = ((2 * int.Parse(value.Substring(0, 1)) +
                                4 * int.Parse(value.Substring(1, 1)) +
                                10 * int.Parse(value.Substring(2, 1)) +
                                3 * int.Parse(value.Substring(3, 1)) +
                                5 * int.Parse(value.Substring(4, 1)) +
                                9 * int.Parse(value.Substring(5, 1)) +
                                4 * int.Parse(value.Substring(6, 1)) +
                                6 * int.Parse(value.Substring(7, 1)) +
                                8 * int.Parse(value.Substring(8, 1))) % 11) % 10;
                        }
                        catch
                        {
                            return false;
                        }

                        return int.Parse(value.Substring(9, 1)) == k;
                    }
                case 12:
                    {
                        int k1, k2;
                        try
                        {
                            k1 = ((7 * int.Parse(value.Substring(0, 1)) +
                                2 * int.Parse(value.Substring(1, 1)) +
                                4 * int.Parse(value.Substring(2, 1)) +
                                10 * int.Parse(value.Substring(3, 1)) +
                                3 * int.Parse(value.Substring(4, 1)) +
                                5 * int.Parse(value.Substring(5, 1)) +
                                9 * int.Parse(value.Substring(6, 1)) +
                                4 * int.Parse(value.Substring(7, 1)) +
                                6 * int.Parse(value.Substring(8, 1)) +
                                8 * int.Parse(value.Substring(9, 1))) % 11) % 10;

                            k2 = ((3 * int.Parse(value.Substring(0, 1)) +
                                7 * int.Parse(value.Substring(1, 1)) +
                                2 * int.Parse(value.Substring(2, 1)) +
                                4 * int.Parse(value.Substring(3, 1)) +
                                10 * int.Parse(value.Substring(4, 1)) +
                                3 * int.Parse(value.Substring(5, 1)) +
                                5 * int.Parse(value.Substring(6, 1)) +
                                9 * int.Parse(value.Substring(7, 1)) +
                                4 * int.Parse(value.Substring(8, 1)) +
                                6 * int.Parse(value.Substring(9, 1)) +
                                8 * int.Parse(value.Substring(10, 1))) % 11) % 10;
                        }
                        catch
                        {
                            return false;
                        }

                        return int.Parse(value.Substring(10, 1)) == k1
                            && int.Parse(value.Substring(11, 1)) == k2;
                    }

                default:
                    return false;
            }
        }
        #endregion
        
        /// <summary>
        /// Возвращает описание значения енама, для составного енама возвращает описания флагов через "; "
        /// </summary>
        /// <param name="en"></param>
        /// <returns></returns>
        public static string GetDescription(this Enum en)
        {
            FlagsAttribute[] atts = en.GetType().GetCustomAttributes(typeof(FlagsAttribute), false) as FlagsAttribute[];

            if (atts != null && atts.Length > 0) // Для составных енамов
            {
                string result = string.Empty;

                var enums = en.GetEnumFlagsAsList();
                foreach (var enumValue in enums)
                {
                    var fieldInfo = en.GetType().GetField(enumValue.ToString());
                    DescriptionAttribute attribute = fieldInfo?.GetCustomAttributes(typeof(DescriptionAttribute), true).FirstOrDefault() as DescriptionAttribute;

                    if (attribute != null)
                    {
                        result += (String.IsNullOrEmpty(result))
                            ? attribute.Description
                            : "; " + attribute.Description;
                    }
                }

                return result;
            }

            FieldInfo fi = en.GetType().GetField(en.ToString());
            DescriptionAttribute dna = (fi != null)
                ? fi.GetCustomAttributes(typeof(DescriptionAttribute), true).FirstOrDefault() as DescriptionAttribute
                : null;

            return dna != null? dna.Description : null;
        }

        public static List<T> GetEnumFlagsAsList<T>(this T enumValue)
          where T : Enum
        {
            List<T> result = new List<T>();
            foreach (T value in Enum.GetValues(enumValue.GetType()))
            {
                if (enumValue.HasFlag(value)) result.Add(value);
            }
            return result;
        }

        public static FiscalRegisterRequest GetBaseFiscalRegisterRequest(this BaseFiscalRegisterResult result, Guid? commandId) 
            => new FiscalRegisterRequest(result, commandId);

        public static KkmInfoRequest GetKKMInfoRequest(this FullStatus kkmInfo, Guid? commandId, string acquiringName) 
            => new KkmInfoRequest(kkmInfo, commandId, acquiringName);

        public static BaseFiscalOperationRequest GetFiscalOperationResultByLiteStatus(this FiscalRegisterDocumentResult result, Guid? commandId) 
            => new BaseFiscalOperationRequest(result, commandId);

        public static CurrentStateReportResult GetCurrentStateReportResult(this OfdExchangeStatusResult result, Guid? commandId) 
            => new CurrentStateReportResult(result, commandId);

        public static CloseShiftRequest GetCloseShiftRequest(this CloseShiftResult result, Guid commandId) 
            => new CloseShiftRequest(result, commandId);

        public static RegisterReceiptRequest GetRegisterReceiptRequest(this SaleResult result, Guid commandId) => new RegisterReceiptRequest(result, commandId);
    }
}
