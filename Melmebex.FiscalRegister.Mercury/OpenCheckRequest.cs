/*
 * Holds the body that opens a check: the check type and tax system, address and location, sender
 * email, whether to print, an additional props string, and nested buyer, correction and user
 * attribute objects. These are added to what RequestWithLogin supplies. The close and mark-code
 * requests extend RequestWithAuth instead, so opening a check inherits from a different base class
 * than the other check requests.
 */
using Melmebex.FiscalRegister.Mercury;

internal class OpenCheckRequest : RequestWithLogin
{
    private Melmebex.FiscalRegister.Mercury.Enums.eCheckType checkType;
    private Melmebex.FiscalRegister.Mercury.Enums.eTaxSystem taxSystem;
    private string address;
    private string location;
    private string senderEmail;
    private bool printDoc;
    private string additionalProps;
    private BuyerInfo buyerInfo;
    private CorrectionInfo correctionInfo;
    private UserAttribute userAttribute;
/// <summary>
/// CheckType and TaxSystem are enums with no converter attribute, so they follow the serializer's
/// enum handling; RegistrationRequest instead takes tax systems as a plain int array.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("checkType")]
    public Melmebex.FiscalRegister.Mercury.Enums.eCheckType CheckType
    {
        get
        {
            return checkType;
        }
        set
        {
            checkType = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("taxSystem")]
    public Melmebex.FiscalRegister.Mercury.Enums.eTaxSystem TaxSystem
    {
        get
        {
            return taxSystem;
        }
        set
        {
            taxSystem = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("address")]
    public string Address
    {
        get
        {
            return address;
        }
        set
        {
            address = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("location")]
    public string Location
    {
        get
        {
            return location;
        }
        set
        {
            location = value;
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
/// <summary>
/// PrintDoc has no DefaultValueHandling, so a false value is written explicitly.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("printDoc")]
    public bool PrintDoc
    {
        get
        {
            return printDoc;
        }
        set
        {
            printDoc = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("additionalProps")]
    public string AdditionalProps
    {
        get
        {
            return additionalProps;
        }
        set
        {
            additionalProps = value;
        }
    }
/// <summary>
/// The three nested objects are plain references. One left null is still a property of the request
/// and is written according to the serializer's null handling.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("buyerInfo")]
    public BuyerInfo BuyerInfo
    {
        get
        {
            return buyerInfo;
        }
        set
        {
            buyerInfo = value;
        }
    }
/// <summary>
/// CorrectionInfo brings its own yyyy-MM-dd converter for causeDocDate.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("correctionInfo")]
    public CorrectionInfo CorrectionInfo
    {
        get
        {
            return correctionInfo;
        }
        set
        {
            correctionInfo = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("userAttribute")]
    public UserAttribute UserAttribute
    {
        get
        {
            return userAttribute;
        }
        set
        {
            userAttribute = value;
        }
    }
}
