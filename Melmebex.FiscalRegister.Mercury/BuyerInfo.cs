/// <summary>
/// Carries buyer details that OpenCheckRequest nests under buyerInfo, written by Newtonsoft.Json
/// under the keys buyerName, buyerINN, name and inn.
/// </summary>
internal class BuyerInfo
{
    private string buyerName;
    private string buyerInn;
    private string name;
    private string inn;
[Newtonsoft.Json.JsonPropertyAttribute("buyerName")]
    public string BuyerName
    {
        get
        {
            return buyerName;
        }
        set
        {
            buyerName = value;
        }
    }
/// <summary>
/// The C# name is BuyerInn, but the JSON key is buyerINN with upper-case letters, exactly as the
/// attribute spells it.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("buyerINN")]
    public string BuyerInn
    {
        get
        {
            return buyerInn;
        }
        set
        {
            buyerInn = value;
        }
    }
/// <summary>
/// Name and Inn are separate keys from BuyerName and BuyerInn; each of the four strings is stored
/// as given, and none is derived from another.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("name")]
    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("inn")]
    public string Inn
    {
        get
        {
            return inn;
        }
        set
        {
            inn = value;
        }
    }
}
