/// <summary>
/// Two integers sent as numerator and denominator; MarkCodeCheckRequest carries one under part, and
/// neither value is checked or reduced here.
/// </summary>
internal class FractionalPart
{
    private int numerator;
    private int denominator;
[Newtonsoft.Json.JsonPropertyAttribute("numerator")]
    public int Numerator
    {
        get
        {
            return numerator;
        }
        set
        {
            numerator = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("denominator")]
    public int Denominator
    {
        get
        {
            return denominator;
        }
        set
        {
            denominator = value;
        }
    }
}
