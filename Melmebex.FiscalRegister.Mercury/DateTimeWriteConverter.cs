using System;

namespace Melmebex.FiscalRegister.Mercury
{
    internal partial class DateTimeWriteConverter
    {
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            return reader.Value is DateTime dateTime ? dateTime : DateTime.Parse(reader.Value.ToString());
        }
    }
}
