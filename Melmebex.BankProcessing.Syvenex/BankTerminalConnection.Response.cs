using System;
using System.Linq;
using System.Text;

partial class BankTerminalConnection
{
  internal const int iNoAnswer_ = -1002;

  /// <summary>
  /// Ожидание окончательного ответа терминала: разбор записей ответов, тексты экрана, ответы на запросы терминала
  /// </summary>
  /// <param name="timeout">Время ожидания очередного ответа терминала, мс</param>
  /// <param name="jour">Журнальные данные исходной операции (ответ на запрос журнала)</param>
  /// <param name="mrchNameAddr">Данные для кодовой клавиатуры (ответ на её запрос)</param>
  /// <returns>Результат операции: код 0 - одобрено</returns>
  DeviceError WaitResponse(int timeout, string jour, string mrchNameAddr)
  {
    var data = new BankResponseData();
    var sbSlip = new StringBuilder();
    int iLastAnswer = Environment.TickCount;

    while (Environment.TickCount - iLastAnswer < timeout)
    {
      byte[] baData = Receive(iStep_);
      ResponseBlock block = baData == null ? null : ParseResponse(baData, 0, baData.Length);
      if (block == null)
        continue;

      iLastAnswer = Environment.TickCount;
      int? iResult = null;
      foreach (Record record in block.gm)
      {
        string sText = _enc.GetString(record.Data);
        switch ((ResponseTag)record.Code)
        {
          case ResponseTag.Display: OnMessageReceived(LogEntry.Display, sText); break;
          case ResponseTag.JourRequest: SendText(false, jour); break;
          case ResponseTag.CodePadRequest: SendText(true, mrchNameAddr); break;
          case ResponseTag.SlipLine: sbSlip.AppendLine(sText); break;
          case ResponseTag.TerminalNo: data.TerminalNo = record.Text; break;
          case ResponseTag.Rrn: data.Rrn = record.Text; break;
          case ResponseTag.AuthCode: data.AuthCode = record.Text; break;
          case ResponseTag.CardNo: data.CardNo = record.Text; break;
          case ResponseTag.Cardholder: data.Cardholder = record.Text; break;
          case ResponseTag.Amount: data.Amount = record.IntValue / 100m; break;
          case ResponseTag.ResponseCode: data.ResponseCode = record.Text; break;
          case ResponseTag.ResponseText: data.ResponseText = sText; break;
          case ResponseTag.DateTime:
            data.TransactionDate = record.Data.Take(4).ToArray().ToDateTime() + record.Data.Skip(4).ToArray().ToDateTimeDetailed().TimeOfDay;
            break;
          case ResponseTag.ReceiptNumber: data.ReceiptNumber = record.IntValue; break;
          case ResponseTag.MerchantCode: data.MerchantCode = record.Text; break;
          case ResponseTag.Result: iResult = record.IntValue; break;
        }
      }

      if (iResult.HasValue)
      {
        responseData = data;
        recieveMessage = sbSlip.ToString();
        return new DeviceError(iResult.Value == 0 ? 0 : BankResponseData.NormalizeCode(iResult.Value));
      }
    }

    Log.Debug(ResourceStore.LookupString(18904));
    return new DeviceError(iNoAnswer_);
  }
}
