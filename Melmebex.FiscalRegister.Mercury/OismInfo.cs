/// <summary>
/// Holds a URL and port that RegistrationRequest nests under oism; it has the same shape as the
/// address part of OfdInfo, without a name or INN.
/// </summary>
internal class OismInfo
{
    private string url;
    private int port;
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
