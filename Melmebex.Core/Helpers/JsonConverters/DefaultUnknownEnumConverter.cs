/*
 * Extends the string enum converter so that reading falls back to a configured numeric default
 * whenever the base conversion throws, and it only claims enum types where that default is a
 * defined member.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Melmebex.Core.Helpers.JsonConverters
{
    /// <summary>
    /// Promeni vrednost atributa u osnovnu , ako je unknown value
    /// </summary>
    public class DefaultUnknownEnumConverter : StringEnumConverter
    {
        readonly int _defaultValue;
        /// <summary>
        /// With this constructor _defaultValue stays 0, so the fallback is the member whose value
        /// is 0.
        /// </summary>
        public DefaultUnknownEnumConverter()
        {
            
        }
        public DefaultUnknownEnumConverter(int defaultValue)
        {
            _defaultValue = defaultValue;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch
            {
                var enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
                // Enum.Parse accepts a numeric string, so a default of 2 yields the member with
                // value 2.
                return Enum.Parse(enumType, $"{_defaultValue}");
            }
        }

        public override bool CanConvert(Type objectType)
        {
            // The && short-circuit means IsDefined runs only after the base has accepted the type.
            return base.CanConvert(objectType) && Enum.IsDefined(objectType, _defaultValue);
        }
    }
}
