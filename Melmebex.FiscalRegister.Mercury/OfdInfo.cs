/// <summary>
/// Holds the name, INN, URL and port of an OFD, which RegistrationRequest nests under ofd.
/// </summary>
internal class OfdInfo
{
    private string name;
    private string inn;
    private string url;
    private int port;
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
/// <summary>
/// Url and Port are kept apart and nothing here joins them, so a port written inside the URL string
/// is not reconciled with the Port value.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("url")]
    public string Url
    {
        get
        {
            return url;
        }
        set
        {
            url = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("port")]
    public int Port
    {
        get
        {
            return port;
        }
        set
        {
            port = value;
        }
    }
}
