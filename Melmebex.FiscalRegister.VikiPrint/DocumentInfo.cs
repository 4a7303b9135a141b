/*
 * Turns a fiscal register reply into document details. The constructor stores the reply and
 * immediately calls ParseFields. ParseFields decodes the payload bytes to text, splits it on the
 * delimiter from Constants.ach(105), and copies up to nine positional fields into properties with
 * private setters. A failed check or an unparsable number leaves the matching property at its
 * default, so the object may be only partly filled. ToString joins the stored reply and the parsed
 * fields into one text using resource format strings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

internal class DocumentInfo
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

    private int _number;
    public int Number
    {
        get { return _number; }
        private set { _number = value; }
    }

    private string _title;
    public string Title
    {
        get { return _title; }
        private set { _title = value; }
    }

    private string _subtitle;
    public string Subtitle
    {
        get { return _subtitle; }
        private set { _subtitle = value; }
    }

    private int _total;
    public int Total
    {
        get { return _total; }
        private set { _total = value; }
    }

    private string _note;
    public string Note
    {
        get { return _note; }
        private set { _note = value; }
    }

    private int _amount;
    public int Amount
    {
        get { return _amount; }
        private set { _amount = value; }
    }

    private int _index;
    public int Index
    {
        get { return _index; }
        private set { _index = value; }
    }

    private DateTime? _date;
    public DateTime? Date
    {
        get { return _date; }
        private set { _date = value; }
    }
    #endregion

    /// <summary>
    /// Parsing happens once, here; since every setter is private, the properties keep the values
    /// computed from the reply as it was at construction.
    /// </summary>
    public DocumentInfo(FiscalMessage response)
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
        // The loop body runs once because stop is set to true at the top; each break ends the
        // parse early and keeps whatever properties were already set.
        bool stop;
        do
        {
            stop = true;

            #region Проверки успешности ответа и размера пакета
            if (!Response.IsSuccess)
            {
                break;
            }

            // Replies shorter than the minimum length given by Constants.ach(106) are not parsed
            // at all.
            if (Response.Data.Length < Constants.ach(106))
            {
                break;
            }
            #endregion

            #region Разбор полей ответа
            // The delimiter is looked for in the raw bytes before decoding; with no delimiter
            // every property keeps its default.
            var delimiterPosition =
                Response.Data
                .ToList()
                .IndexOf((byte)Constants.ach(105));

            if (delimiterPosition == -1)
            {
                break;
            }

            //Конвертируем входящий ответ в строку
            var response = Encoding.GetEncoding(
                ResourceStrings.GetString(36533))
                .GetString(Response.Data, 0, Response.Data.Length);

            //Разделяем строки данных
            var responseParts =
                response.Split((char)Constants.ach(105));

            // At least two parts are needed for Number and Title; for example, "12", delimiter,
            // "Receipt" gives Number 12 and Title "Receipt".
            if (responseParts.Length < 2)
            {
                break;
            }

            int intVal;
            // A non-numeric first field leaves Number at 0, but parsing still goes on to Title.
            if (int.TryParse(responseParts[0], out intVal))
            {
                Number = intVal;
            }

            Title = responseParts[1];

            // Fields from the third onward are optional and each is read only when the split
            // produced enough parts, so a shorter reply fills only the leading properties.
            if (responseParts.Length >= 3)
            {
                Subtitle = responseParts[2];
            }

            if (responseParts.Length >= 4)
            {
                if (int.TryParse(responseParts[3], out intVal))
                {
                    Total = intVal;
                }
            }

            if (responseParts.Length >= 5)
            {
                Note = responseParts[4];
            }

            if (responseParts.Length >= 6)
            {
                if (int.TryParse(responseParts[5], out intVal))
                {
                    Amount = intVal;
                }
            }

            if (responseParts.Length >= 7)
            {
                if (int.TryParse(responseParts[6], out intVal))
                {
                    Index = intVal;
                }
            }

            //Дата документа
            if (responseParts.Length >= 8)
            {
                DateTime dateTime;
                if (DateTime.TryParseExact(
                    responseParts[7],
                    ResourceStrings.GetString(36645),
                    new CultureInfo(ResourceStrings.GetString(36652)),
                    DateTimeStyles.None,
                    out dateTime))
                {
                    // Only the calendar part of the parsed value is kept, so Date starts at
                    // midnight and the time field below is added to it.
                    Date =
                        new DateTime(
                            dateTime.Year,
                            dateTime.Month,
                            dateTime.Day);
                }
            }

            //Время документа
            if (responseParts.Length >= 9)
            {
                TimeSpan timeSpan;
                if (TimeSpan.TryParseExact(
                    responseParts[8],
                    ResourceStrings.GetString(36714),
                    new CultureInfo(ResourceStrings.GetString(36652)),
                    out timeSpan))
                {
                    // If the date field was missing or unparsable, Date is null and stays null, so
                    // a time on its own is dropped; a parsed day plus a time of 14:30:00 gives
                    // that day at 14:30.
                    Date = Date?.AddMilliseconds(timeSpan.TotalMilliseconds);
                }
            }
            #endregion

        } while (!stop);

        #endregion
    }

    public override string ToString()
    {
        // Number and Subtitle are not part of this text; a null Date is formatted as empty text.
        return string.Format(ResourceStrings.GetString(35541), Response) +
            ResourceStrings.GetString(35354) +
            Title +
            ResourceStrings.GetString(35389) +
            string.Format(ResourceStrings.GetString(35402), Total) +
            ResourceStrings.GetString(35141) +
            Note +
            ResourceStrings.GetString(35389) +
            string.Format(ResourceStrings.GetString(33624), Amount) +
            string.Format(ResourceStrings.GetString(33648), Index) +
            string.Format(ResourceStrings.GetString(32910), Date);
    }
}
