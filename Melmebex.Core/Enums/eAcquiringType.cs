namespace Melmebex.Core.Enums
{
    /// <summary>
    /// Тип эквайринга
    /// </summary>
    public enum eAcquiringType
    {
        NotDefined,
        MirAcceptor,
        MirAcceptorT,
        SBeP,
        INPAS,
        PaxSberbank,
        EmvAcceptor
    }
}
