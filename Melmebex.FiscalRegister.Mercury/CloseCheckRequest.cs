/*
 * Holds the body of a check-closing request: where to send the check, an extra info string and the
 * payment split. These are added to the members inherited from RequestWithAuth, and
 * Newtonsoft.Json writes the whole object to JSON.
 */
using Melmebex.FiscalRegister.Mercury;

internal class CloseCheckRequest : RequestWithAuth
{
    private string sendCheckTo;
    private string addInfo;
    private PaymentInfo payment;
[Newtonsoft.Json.JsonPropertyAttribute("sendCheckTo")]
    public string SendCheckTo
    {
        get
        {
            return sendCheckTo;
        }
        set
        {
            sendCheckTo = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("addInfo")]
    public string AddInfo
    {
        get
        {
            return addInfo;
        }
        set
        {
            addInfo = value;
        }
    }
/// <summary>
/// Payment nests a PaymentInfo object, and that object leaves out any amount that is zero.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("payment")]
    public PaymentInfo Payment
    {
        get
        {
            return payment;
        }
        set
        {
            payment = value;
        }
    }
}
