/*
 * Holds the body of a registration request: a timestamp, owner, FnKktInfo, the OFD and OISM
 * endpoints, lists of tax system and agent codes, a sender email, a site string, a user attribute
 * and an optional integer. These are added to the members supplied by RequestWithLogin. Nested
 * objects are stored by reference and serialized in place.
 */
using Melmebex.FiscalRegister.Mercury;

internal class RegistrationRequest : RequestWithLogin
{
    private System.DateTime dateTime;
    private OwnerInfo owner;
    private FnKktInfo kkt;
    private OfdInfo ofd;
    private OismInfo oism;
    private int[] taxSystems;
    private int[] agentTypes;
    private string senderEmail;
    private string siteFns;
    private UserAttribute orAttribute;
    private System.Nullable<int> mlxwyValue;
/// <summary>
/// DateTime has no converter attribute, unlike CorrectionInfo.CauseDocDate, so it keeps the
/// serializer's default date format.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("dateTime")]
    public System.DateTime DateTime
    {
        get
        {
            return dateTime;
        }
        set
        {
            dateTime = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("owner")]
    public OwnerInfo Owner
    {
        get
        {
            return owner;
        }
        set
        {
            owner = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("kkt")]
    public FnKktInfo Kkt
    {
        get
        {
            return kkt;
        }
        set
        {
            kkt = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("ofd")]
    public OfdInfo Ofd
    {
        get
        {
            return ofd;
        }
        set
        {
            ofd = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("oism")]
    public OismInfo Oism
    {
        get
        {
            return oism;
        }
        set
        {
            oism = value;
        }
    }
/// <summary>
/// The JSON key is the singular taxSystem even though the value is an int array, and AgentTypes
/// likewise goes out as agent. Both are written as JSON arrays as given, whether empty or not.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("taxSystem")]
    public int[] TaxSystems
    {
        get
        {
            return taxSystems;
        }
        set
        {
            taxSystems = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("agent")]
    public int[] AgentTypes
    {
        get
        {
            return agentTypes;
        }
        set
        {
            agentTypes = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("senderEmail")]
    public string SenderEmail
    {
        get
        {
            return senderEmail;
        }
        set
        {
            senderEmail = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("siteFNS")]
    public string SiteFns
    {
        get
        {
            return siteFns;
        }
        set
        {
            siteFns = value;
        }
    }
/// <summary>
/// OrAttribute reuses UserAttribute, the same type that OpenCheckRequest sends as userAttribute.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("orAttribute")]
    public UserAttribute OrAttribute
    {
        get
        {
            return orAttribute;
        }
        set
        {
            orAttribute = value;
        }
    }
/// <summary>
/// mlxwy is an int? written under reason; null leaves it without a value, while any integer passes
/// through unchanged.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("reason")]
    public System.Nullable<int> mlxwy
    {
        get
        {
            return mlxwyValue;
        }
        set
        {
            mlxwyValue = value;
        }
    }
}
