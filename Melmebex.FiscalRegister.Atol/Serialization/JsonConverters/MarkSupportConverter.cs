/*
 * Converts a barcode support flag set to and from JSON. On read it accepts either one name string
 * or an array of name strings, and OR-s the recognised names together while skipping unknown ones;
 * any read failure yields None. On write it emits an array of names with a lowercase first letter.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Melmebex.Core.Helpers;
using Melmebex.FiscalRegister.Atol.Models;

namespace Melmebex.FiscalRegister.Atol.Serialization.JsonConverters
{
    class MarkSupportConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            try
            {
                var result = BarcodeTypeSupport.None;
                if (reader.ValueType == typeof(string))
                {
                    // Enum.TryParse without ignoreCase is case-sensitive, so the first letter is
                    // raised to match the member names; an unrecognised name leaves the result at
                    // None.
                    if (Enum.TryParse<BarcodeTypeSupport>(reader.Value.ToString().FirstLetterToUpper(),
                            out var value))
                        result |= value;
                }
                else
                {
                    var array = JArray.Load(reader);
                    foreach (var item in array.Children())
                    {
                        var itemProperties = item.Value<string>();
                        if (Enum.TryParse<BarcodeTypeSupport>(itemProperties.FirstLetterToUpper(),
                                out var itemsValue))
                            result |= itemsValue;
                    }
                }

                return result;
            }
            catch (Exception)
            {
                return BarcodeTypeSupport.None;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A flags enum's ToString joins the set members with ", ", so a value printing as "A,
            // B" is written raw as ["a", "b"].
            var values = value.ToString().Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            var enums = values.Select(v => $"\"{v.FirstCharToLowerCase()}\"");
            writer.WriteRawValue($"[{String.Join(", ", enums)}]");
        }

        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
