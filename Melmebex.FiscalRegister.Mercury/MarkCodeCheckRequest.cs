/*
 * Holds the body of a marking-code check: the code string under mc, a planned status, a quantity,
 * a measure unit, a processing mode, a timeout and a nested FractionalPart. These are added to the
 * members inherited from RequestWithAuth.
 */
using Melmebex.FiscalRegister.Mercury;

internal class MarkCodeCheckRequest : RequestWithAuth
{
    private string markCode;
    private int plannedStatus;
    private int quantity;
    private int measureUnit;
    private int processingMode;
    private FractionalPart part;
[Newtonsoft.Json.JsonPropertyAttribute("mc")]
    public string MarkCode
    {
        get
        {
            return markCode;
        }
        set
        {
            markCode = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("plannedStatus")]
    public int PlannedStatus
    {
        get
        {
            return plannedStatus;
        }
        set
        {
            plannedStatus = value;
        }
    }
/// <summary>
/// This and the other int settings have no range checks here; whatever the caller sets is written
/// unchanged.
/// </summary>
[Newtonsoft.Json.JsonPropertyAttribute("qty")]
    public int Quantity
    {
        get
        {
            return quantity;
        }
        set
        {
            quantity = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("measureUnit")]
    public int MeasureUnit
    {
        get
        {
            return measureUnit;
        }
        set
        {
            measureUnit = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("processingMode")]
    public int ProcessingMode
    {
        get
        {
            return processingMode;
        }
        set
        {
            processingMode = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("timeout")]
    public int Timeout
    {
        get
        {
            return timeout;
        }
        set
        {
            timeout = value;
        }
    }
[Newtonsoft.Json.JsonPropertyAttribute("part")]
    public FractionalPart Part
    {
        get
        {
            return part;
        }
        set
        {
            part = value;
        }
    }
    /// <summary>
    /// The initializer calls pnjim.cwwza(29) once per new instance, before any constructor body
    /// runs, so Timeout starts with that result even though the field is declared after the
    /// property. A caller can still overwrite it through Timeout.
    /// </summary>
    private int timeout = pnjim.cwwza(29);
}
