/// <summary>
/// A name and value string pair, sent as attrName and attrValue; OpenCheckRequest and
/// RegistrationRequest each nest one, and nothing here checks either string.
/// </summary>
internal class UserAttribute
{
    private string attrName;
    private string attrValue;
[Newtonsoft.Json.JsonPropertyAttribute("attrName")]
    public string AttrName
    {
        get
        {
            return attrName;
        }
        set
        {
            attrName = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("attrValue")]
    public string AttrValue
    {
        get
        {
            return attrValue;
        }
        set
        {
            attrValue = value;
        }
    }
}
