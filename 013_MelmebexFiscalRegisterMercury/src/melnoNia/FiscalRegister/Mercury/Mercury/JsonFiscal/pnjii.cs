internal class pnjii : Newtonsoft.Json.Converters.IsoDateTimeConverter
{
    public pnjii(string format)
    {
        DateTimeFormat = format;
    }
}
