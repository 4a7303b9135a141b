/// <summary>
/// Collects the register's mode flags as JSON booleans, plus one automat number string. The first
/// eight flags, encryptData through forExcisableGoods, are always written, whether true or false.
/// The last six, printer through forInsurance, carry DefaultValueHandling.Ignore and are written
/// only when true. A reader of the JSON therefore sees a missing later flag wherever the object
/// held false.
/// </summary>
internal class KktModes
{
    /// <summary>
    /// Each field backs the property of the same name with no extra logic, so setting one flag
    /// never changes another.
    /// </summary>
    private bool encryptData;
    private bool offline;
    private bool forService;
    private bool asbso;
    private bool forInternet;
    private bool automat;
    private string automatNumber;
    private bool forExcisableGoods;
    private bool printer;
    private bool forGambling;
    private bool forLottery;
    private bool forMarkedGoods;
    private bool forLombard;
    private bool forInsurance;
[Newtonsoft.Json.JsonPropertyAttribute("encryptData")]
    public bool EncryptData
    {
        get
        {
            return encryptData;
        }
        set
        {
            encryptData = value;
        }
    }
/// <summary>
/// Offline and the other flags before Printer have no DefaultValueHandling, so a false value is
/// written out explicitly.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("offline")]
    public bool Offline
    {
        get
        {
            return offline;
        }
        set
        {
            offline = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("forService")]
    public bool ForService
    {
        get
        {
            return forService;
        }
        set
        {
            forService = value;
        }
    }
/// <summary>
/// The JSON key is ASBSO in capitals, while the C# name is Asbso.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("ASBSO")]
    public bool Asbso
    {
        get
        {
            return asbso;
        }
        set
        {
            asbso = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("forInternet")]
    public bool ForInternet
    {
        get
        {
            return forInternet;
        }
        set
        {
            forInternet = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("automat")]
    public bool Automat
    {
        get
        {
            return automat;
        }
        set
        {
            automat = value;
        }
    }
/// <summary>
/// AutomatNumber goes out as automatNum; it is a string independent of the Automat flag, and
/// nothing here ties a number to Automat being true.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("automatNum")]
    public string AutomatNumber
    {
        get
        {
            return automatNumber;
        }
        set
        {
            automatNumber = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("forExcisableGoods")]
    public bool ForExcisableGoods
    {
        get
        {
            return forExcisableGoods;
        }
        set
        {
            forExcisableGoods = value;
        }
    }
/// <summary>
/// From here on, Ignore drops any flag equal to the bool default. For example, with Printer false
/// and ForGambling true, the output has forGambling:true and no printer key at all.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("printer", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool Printer
    {
        get
        {
            return printer;
        }
        set
        {
            printer = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("forGambling", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool ForGambling
    {
        get
        {
            return forGambling;
        }
        set
        {
            forGambling = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("forLottery", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool ForLottery
    {
        get
        {
            return forLottery;
        }
        set
        {
            forLottery = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("forMarkedGoods", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool ForMarkedGoods
    {
        get
        {
            return forMarkedGoods;
        }
        set
        {
            forMarkedGoods = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("forLombard", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool ForLombard
    {
        get
        {
            return forLombard;
        }
        set
        {
            forLombard = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("forInsurance", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool ForInsurance
    {
        get
        {
            return forInsurance;
        }
        set
        {
            forInsurance = value;
        }
    }
}
