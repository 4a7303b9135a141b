/*
 * Converts eTaxationType flag values to and from JSON. Reading takes a single string or an array
 * of strings and ORs every name that parses onto Undefined. Writing emits an array of names.
 * Unlike the agent sign converter, it never returns null, and any exception while reading yields
 * Undefined.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Helpers.JsonConverters
{
    public class TaxationTypeJsonConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader,
            System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                const eTaxationType defaultVal = eTaxationType.Undefined;
                // Every path starts from Undefined, so an empty array or a string that fails to
                // parse returns Undefined.
                eTaxationType t = defaultVal;
                if (reader.ValueType == typeof(string))
                {
                    var isParsingSuccess = Enum.TryParse(reader.Value.ToString().FirstLetterToUpper(), out eTaxationType res);
                    if (isParsingSuccess)
                    {
                        t |= res;
                    }
                    return t;
                }
                var val = JArray.Load(reader);
                foreach (var child in val.Children())
                {
                    var res = child.Value<string>();
                    var isParsingSuccess = Enum.TryParse(res.FirstLetterToUpper(), out eTaxationType s);
                    // Elements that do not parse are skipped without error. For example, an array
                    // with two parsable names and one unknown name returns the OR of the two.
                    if (isParsingSuccess)
                    {
                        t |= s;
                    }
                }
                return t;
            }
            catch
            {
                return eTaxationType.Undefined;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A value whose ToString is "A, B" becomes a raw array of two quoted names passed
            // through FirstCharToLowerCase, written without escaping.
            var enumString = value.ToString();
            var flags = enumString.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            var result = flags.Select(e => $"\"{e.FirstCharToLowerCase()}\"");
            writer.WriteRawValue($@"[{ string.Join(", ", result)}]");
        }
        public override bool CanConvert(System.Type objectType)
        {
            return true;
        }
    }
}
