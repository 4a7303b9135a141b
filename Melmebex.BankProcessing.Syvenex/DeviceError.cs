internal partial class DeviceError
{
    #region Restricted

    private int NumCode;
    private string Desc;

    #endregion


    #region Public

    public int Code
    {
        get { return NumCode; }
        protected set { NumCode = value; }
    }

    public string Message
    {
        get { return Desc; }
        protected set { Desc = value; }
    }
    #endregion

    #region Constructor
    /// <summary>
    /// Message is resolved from the code once, here; protected setters keep later changes within
    /// this class and subclasses.
    /// </summary>
    internal DeviceError(int HexaNumEr)
    {
        this.Code = HexaNumEr;
        this.Message = LoadDescs(HexaNumEr);
    }

    #endregion

    public override string ToString()
    {
        return (string.Format("Number of Error:{0} Описание:{1}", NumCode, Desc));
    }
}
