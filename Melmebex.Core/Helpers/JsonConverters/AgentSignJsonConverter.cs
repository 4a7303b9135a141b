/*
 * Converts eAgentSign flag values to and from JSON. Reading accepts a single string or an array of
 * strings and ORs every name that parses into one value. Writing always emits an array of names.
 * Any exception while reading yields eAgentSign.Undefined.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Melmebex.Core.Enums.Devices.FiscalRegister;

namespace Melmebex.Core.Helpers.JsonConverters
{
    public class AgentSignJsonConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader,
            System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                var isNullable = Nullable.GetUnderlyingType(objectType) != null;
                const eAgentSign defaultVal = eAgentSign.Undefined;
                // Nullable targets start at null, so an empty array returns null; non-nullable
                // targets start at Undefined.
                eAgentSign? frv = isNullable ? (eAgentSign?)null : defaultVal;
                if (reader.ValueType == typeof(string))
                {
                    var isParsingSuccess = Enum.TryParse(reader.Value.ToString().FirstLetterToUpper(), out eAgentSign fAgentSign);
                    if (isParsingSuccess) {
                        // A name that fails to parse leaves the result untouched, so a nullable
                        // target reading an unparsable string returns null.
                        frv = (frv ?? eAgentSign.Undefined) | fAgentSign;
                    }
                    return frv;
                }
                var val = JArray.Load(reader);
                foreach (var child in val.Children())
                {
                    if (frv == null)
                    {
                        // The null start becomes Undefined before the first array element is
                        // combined, so the OR below always has a value.
                        frv = eAgentSign.Undefined;
                    }
                    var res = child.Value<string>();
                    var isParsingSuccess = Enum.TryParse(res.FirstLetterToUpper(), out eAgentSign fAgentSign);
                    if (!isParsingSuccess) continue;
                    {
                        var cur = frv;
                        var newFlag = fAgentSign;
                        frv = cur == null ? null : cur | newFlag;
                    }
                }
                return frv;
            }
            catch
            {
                return eAgentSign.Undefined;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A flags value whose ToString is "A, B" is split on ", " and written as a raw array
            // of two quoted strings, each passed through FirstCharToLowerCase; raw output means
            // the names go out unescaped.
            var enumString = value.ToString();
            var flags = enumString.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            var result = flags.Select(e => $"\"{e.FirstCharToLowerCase()}\"");
            writer.WriteRawValue($@"[{string.Join(", ", result)}]");
        }
        public override bool CanConvert(System.Type objectType)
        {
            return true;
        }
    }
}
