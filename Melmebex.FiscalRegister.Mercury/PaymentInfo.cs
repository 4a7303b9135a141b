/// <summary>
/// Splits a payment across five integer amounts: cash, ecash, prepayment, credit and consideration.
/// Each carries DefaultValueHandling.Ignore, so a zero amount is left out; with Cash 500 and ECash
/// 0, the JSON holds only cash:500. No total is computed or checked here, and negative values pass
/// through unchanged.
/// </summary>
internal class PaymentInfo
{
    private int cash;
    private int ecash;
    private int prepayment;
    private int credit;
    private int consideration;
[Newtonsoft.Json.JsonPropertyAttribute("cash", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public int Cash
    {
        get
        {
            return cash;
        }
        set
        {
            cash = value;
        }
    }
/// <summary>
/// The JSON key is the lower-case ecash, while the property is ECash.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("ecash", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public int ECash
    {
        get
        {
            return ecash;
        }
        set
        {
            ecash = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("prepayment", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public int Prepayment
    {
        get
        {
            return prepayment;
        }
        set
        {
            prepayment = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("credit", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public int Credit
    {
        get
        {
            return credit;
        }
        set
        {
            credit = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("consideration", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public int Consideration
    {
        get
        {
            return consideration;
        }
        set
        {
            consideration = value;
        }
    }
}
