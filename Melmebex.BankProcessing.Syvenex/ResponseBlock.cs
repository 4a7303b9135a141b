using System.Collections.Generic;

/// <summary>
/// Разобранный кадр ответа терминала: TLV-записи в порядке следования
/// </summary>
internal class ResponseBlock
{
    public List<Record> gm = new List<Record>();

    public override string ToString()
    {
        return string.Join("; ", gm);
    }
}
