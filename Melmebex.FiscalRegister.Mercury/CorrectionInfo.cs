/// <summary>
/// Describes a correction: its type as an eCorrectionType value, a cause name, and the date and
/// number of the cause document; OpenCheckRequest nests it under correctionInfo.
/// </summary>
internal class CorrectionInfo
{
    private Melmebex.FiscalRegister.Mercury.Enums.eCorrectionType correctionType;
    private string causeName;
    /// <summary>
    /// This is a DateTime struct, so an unset value is DateTime.MinValue rather than null.
    /// </summary>
    private System.DateTime causeDocDate;
    private string causeDocNum;
[Newtonsoft.Json.JsonPropertyAttribute("correctionType")]
    public Melmebex.FiscalRegister.Mercury.Enums.eCorrectionType CorrectionType
    {
        get
        {
            return correctionType;
        }
        set
        {
            correctionType = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("causeName")]
    public string CauseName
    {
        get
        {
            return causeName;
        }
        set
        {
            causeName = value;
        }
    }
/// <summary>
/// Newtonsoft.Json builds a DateFormatConverter with the argument yyyy-MM-dd and uses it for this
/// property alone, so this date follows that pattern instead of the serializer's default date
/// format.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("causeDocDate")]
[Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter), "yyyy-MM-dd")]
    public System.DateTime CauseDocDate
    {
        get
        {
            return causeDocDate;
        }
        set
        {
            causeDocDate = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("causeDocNum")]
    public string CauseDocNum
    {
        get
        {
            return causeDocNum;
        }
        set
        {
            causeDocNum = value;
        }
    }
}
