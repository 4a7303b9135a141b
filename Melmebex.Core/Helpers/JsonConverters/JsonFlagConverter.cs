/*
 * Writes a flags enum as a JSON array of its member names. Reading always returns null, and
 * CanConvert accepts every type.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Melmebex.Core.Helpers.JsonConverters
{
    public class JsonFlagConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return null;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // ToString of a flags value such as "A, B" splits into two names, and each is written
            // quoted after FirstCharToLowerCase inside a raw array.
            var enumString = value.ToString();
            var flags = enumString.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            var result = flags.Select(e => $"\"{e.FirstCharToLowerCase()}\"");
            writer.WriteRawValue($@"[{ string.Join(", ", result)}]");
        }
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
