/*
 * Parses a status reply from the fiscal register into an error code and a value, with the
 * constructor storing the reply and calling ParseFields once. The text before the first delimiter
 * byte becomes Kind. For replies longer than six bytes, the last delimiter-separated item after
 * the code becomes Value. An unsuccessful reply, a payload under four bytes or a missing delimiter
 * leaves both at their defaults.
 */
using System;
using System.Linq;
using System.Text;

internal class StatusInfo
{
    #region Поля класса и методы доступа к ним
    /// <summary>
    /// Ответ, полученный от ККТ на запрос
    /// </summary>
    private FiscalMessage _response;

    /// <summary>
    /// Ответ, полученный от ККТ на запрос
    /// </summary>
    public FiscalMessage Response
    {
        get { return _response; }
        private set { _response = value; }
    }

    private string _value;
    public string Value
    {
        get
        {
            return _value;
        }
        private set
        {
            _value = value;
        }
    }

    private ErrorCode _kind;
    public ErrorCode Kind
    {
        get
        {
            return _kind;
        }
        private set
        {
            _kind = value;
        }
    }
    #endregion

    public StatusInfo(FiscalMessage response)
    {
        Response = response;
        ParseFields();
    }

    /// <summary>
    /// Заполнение свойств класса
    /// </summary>
    protected void ParseFields()
    {
        #region Преобразование ответа в количественное представление
        // The body runs once since stop is set to true; each early return leaves Kind and Value at
        // their defaults.
        bool stop;
        do
        {
            stop = true;

            #region Проверки успешности ответа и размера пакета
            if (!Response.IsSuccess)
            {
                return;
            }

            if (Response.Data.Length < 4)
            {
                return;
            }
            #endregion

            #region Разбор полей ответа
            var delimiterPosition =
                Response.Data
                .ToList()
                .IndexOf((byte)Constants.ach(105));

            // The first delimiter splits the payload: bytes before it decode to the code, and the
            // data slice starts after it and ends one byte short of the payload's end. For
            // example, 10 bytes with the delimiter at index 3 give code bytes 0–2 and data bytes
            // 4–8.
            if (delimiterPosition == -1)
            {
                return;
            }
            else
            {
                //Код до первого разделителя
                var code = Encoding.GetEncoding(
                    ResourceStrings.GetString(36513))
                    .GetString(Response.Data, 0, delimiterPosition);

                //Данные после разделителя
                var data = Encoding.GetEncoding(
                    ResourceStrings.GetString(36513))
                    .GetString(
                        Response.Data,
                        delimiterPosition + 1,
                        Math.Max(0, Response.Data.Length - (delimiterPosition + 2)));

                int tmpVal;
                // A non-numeric code leaves Kind at its default; any integer that parses is cast,
                // even one not named in ErrorCode.
                if (int.TryParse(code, out tmpVal))
                {
                    Kind = (ErrorCode)tmpVal;
                }

                // Value is read only when the payload exceeds six bytes; LastOrDefault keeps just
                // the final item when several follow the code.
                if (Response.Data.Length > 6)
                {
                    //Разделяем строки данных
                    var responseParts =
                        data.Split((char)Constants.ach(105));

                    Value = responseParts.LastOrDefault();
                }
            }
            #endregion

        } while (!stop);

        #endregion
    }

    public override string ToString()
    {
        // Value is appended as is and shows as empty text when it was never set.
        return
            string.Format(ResourceStrings.GetString(35661), Response) +
            string.Format(ResourceStrings.GetString(35685), Kind) +
            ResourceStrings.GetString(34973) +
            Value;
    }
}
