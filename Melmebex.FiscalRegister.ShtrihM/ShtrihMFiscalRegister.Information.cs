/*
 * Reads a device status snapshot from a fiscal register and prints non-fiscal content (text lines
 * and barcodes) through the DrvFRLib driver object. Both public methods follow the same pattern:
 * call TryConnect, take lockObject so driver property writes and calls are not interleaved, call
 * TryConnect2 again when Settings.ReleaseConnection is set, and call DisconnectDriver in finally.
 * Driver calls go through InvokeDeviceFunction, which reports failure text through the shared
 * error2 reference. Each driver call sets result properties on the driver object, so every
 * property read must directly follow the call that filled it.
 */
using DrvFRLib;
using Newtonsoft.Json;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Melmebex.FiscalRegister.ShtrihM
{

	public partial class ShtrihMFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
	{
		public FullStatus GetFullInformation(bool canSkipRegisterParameters = false)
		{
			var res = new FullStatus();
			int ffdVersion;
			int lineLength;

			logger.Debug(() => "GetFullInformation called");
			if (!TryConnect(out var error))
				return new FullStatus { Error = error };
			lock (lockObject)
			{
				try
				{
					if (Settings.ReleaseConnection && !TryConnect2(out error))
						return new FullStatus { Error = error };

					string error2 = string.Empty;
					res.Kkm = Name;
					// A failure here returns at once with GetLastErrorInfo's description, so later
					// queries run only once the model query has succeeded.
					if (InvokeDeviceFunction(new Func<int>(driver.GetDeviceMetrics), ref error2, false, null))
						res.ModelName = driver.UDescription;
					if (!string.IsNullOrEmpty(error2))
						return new FullStatus { Error = GetLastErrorInfo().Descripttion };

					if (InvokeDeviceFunction(new Func<int>(driver.GetECRStatus), ref error2, false, null))
					{
						res.DriverVersion = driver.DriverVersion;
						// The driver returns date and time in separate properties; the time-of-day
						// part of Time is added to Date to form one timestamp.
						res.DateTimeKkm = driver.Date.Add(driver.Time.TimeOfDay);
						res.CompanyInn = driver.INN.GetCorrectINN();
						res.FirmwareVersion = string.Format("{0} ({1})", driver.ECRBuild, driver.ECRSoftVersion);
					}
					if (InvokeDeviceFunction(new Func<int>(driver.FNGetFiscalizationResult), ref error2, false, null))
					{
						res.RegNumber = driver.KKTRegistrationNumber;
						res.TaxationType = (eTaxationType)driver.TaxType;
					}
					else if (canSkipRegisterParameters && !string.IsNullOrEmpty(error2))
					{
						error2 = string.Empty;
					}

					if (InvokeDeviceFunction(new Func<int>(driver.FNGetCurrentSessionParams), ref error2, false, null))
					{
						res.ShiftNumber = (uint)driver.SessionNumber;
						// If EnsureReadyState returns true, the shift state is forced to value 2
						// instead of the value reported by the driver.
						res.ShiftState = (eShiftState)(EnsureReadyState() ? 2 : driver.FNSessionState);
					}
					if (InvokeDeviceFunction(new Func<int>(driver.FNGetStatus), ref error2, false, null))
					{
						res.FdLastDoc = (uint)driver.DocumentNumber;
					}
					if (InvokeDeviceFunction(new Func<int>(driver.FNGetSerial), ref error2, false, null))
					{
						res.FnNumber = driver.SerialNumber;
					}
					if (InvokeDeviceFunction(new Func<int>(driver.FNGetInfoExchangeStatus), ref error2, false, null))
					{
						res.FdUnsendCount = (uint)driver.MessageCount;
						var dt = driver.Date;
						var tm = driver.Time;
						var combinedDate = dt.Add(tm.TimeOfDay);
						// The combined timestamp is compared with a fixed sentinel value; a match
						// yields null for FdUnsendFrom instead of a real date.
						res.FdUnsendFrom = combinedDate != new DateTime(2000, 1, 1) ? (DateTime?)combinedDate : (DateTime?)null;
					}
					if (InvokeDeviceFunction(new Func<int>(driver.FNGetExpirationTime), ref error2, false, null))
					{
						res.FnEnd = driver.Date;
					}
					// Fields are read by table, row and field number through ReadFieldString and
					// ReadFnValue. These reads are not checked against error2.
					res.SerialNumber = ReadFieldString(20, 1, 1);
					res.InstallAdress = ReadFieldString(20, 1, 9);
					res.OfdName = ReadFieldString(20, 1, 10);
					res.OfdServer = ReadFieldString(20, 1, 11);
					res.OfdInn = ReadFieldString(20, 1, 12).GetCorrectINN();
					res.InstallPlace = ReadFieldString(20, 1, 14);
					res.OfdEmailSender = ReadFieldString(20, 1, 15);
					res.AgentSign = (eAgentSign)ReadFnValue(20, 1, 16);
					res.OfdPort = ReadFnValue(19, 1, 2).ToString();
					res.CompanyName = ReadFieldString(20, 1, 7);
					ffdVersion = ReadFnValue(17, 1, 17);
					res.FfdVersion = GetFfdVersionName(ffdVersion);
					res.CashBalance = ReadCashBalance(241, false);

					driver.FontType = 1;
					InvokeDeviceFunction(new Func<int>(driver.GetFontMetrics), ref error2, false, null);
					// Characters per line come from integer division of PrintWidth by CharWidth
					// for font 1. For example, 576 / 12 gives 48, and 580 / 12 also gives 48.
					lineLength = driver.PrintWidth / driver.CharWidth;
					res.LineLength = (uint)lineLength;
					logger.Info(string.Format("Full information: {0}", res));
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "GetFullInformation");
					// Any exception replaces the partly filled result with one that carries only
					// the error text.
					res = new FullStatus { Error = "Неожиданная ошибка:" + ex.Message };
				}
				finally
				{
					if (Settings.ReleaseConnection)
						DisconnectDriver();
				}
			}
			return res;
		}

		public BaseFiscalRegisterResult PrintNonFiscal(List<PrintInfo> printInfo)
		{
			BaseFiscalRegisterResult result;
			string inf = $"print start with args:{printInfo.ToJson(false, false, false, true)}";
			logger.Debug(inf);
			if (printInfo == null || printInfo.Count == 0)
			{
				return new BaseFiscalRegisterResult
				{
					Error = "Невозможно напечатать пустой документ"
				};
			}
			// One item with empty Content rejects the whole list before the device is contacted.
			if (printInfo.Any(x => string.IsNullOrEmpty(x.Content)))
			{
				return new FiscalRegisterDocumentResult
				{
					Error = "При печати во внутренний буфер что-то пошло не так"
				};
			}
			if (!TryConnect(out var error))
			{
				return new BaseFiscalRegisterResult
				{
					Error = error
				};
			}
			lock (lockObject)
			{
				try
				{
					if (Settings.ReleaseConnection && !TryConnect2(out var text))
					{
						return new BaseFiscalRegisterResult
						{
							Error = text
						};
					}
					string error2 = string.Empty;
					int num = -1;
					// A pending document on the device must be resolved first; otherwise nothing
					// is printed.
					if (!ResolvePendingDocument(out var error3))
					{
						return new FiscalRegisterDocumentResult
						{
							Error = error3
						};
					}
					foreach (PrintInfo item in printInfo)
					{
						num++;
						// The pause applies before every item except the first, and lasts
						// DelayBetweenPrint × 256 ms. For example, a value of 4 sleeps 1024 ms.
						if (num >= 1 && item.DelayBetweenPrint > 0 && num <= printInfo.Count - 1)
						{
							logger.Info(() => $"Nark delay between print = {item.DelayBetweenPrint}");
							Thread.Sleep((int)item.DelayBetweenPrint * 256);
						}

						// PrintType value 1 takes the barcode path; every other value prints text.
						if ((int)item.PrintType == 1)
						{
							if (!item.BarcodeType.HasValue)
							{
								return new BaseFiscalRegisterResult
								{
									Error = $"Тип штрихкода {item.Content} не указан"
								};
							}
							if (!PrintBarcodeWithAlignment(item.Content, item.BarcodeType.Value, item.Align, ref error2))
							{
								return new BaseFiscalRegisterResult
								{
									Error = $"Невозможно напечатать штрихкод {item.Content}. Error = {error2}"
								};
							}
							// The feed after a barcode is called on the driver directly, so a feed
							// failure does not reach error2.
							driver.StringQuantity = 2;
							driver.FeedDocument();
							if (item.Cut)
								InvokeDeviceFunction(new Func<int>(driver.CutCheck), ref error2, false, new[] { CutCheckMode });
						}
						else
						{
							driver.FontType = (int)item.Font;
							var content = string.Empty;
							// Font metrics are queried for this item's font to size the wrapping.
							// Their error text goes to a separate variable, so a metrics failure
							// does not stop printing.
							InvokeDeviceFunction(new Func<int>(driver.GetFontMetrics), ref content, false, null);
							var charWidth = driver.PrintWidth / driver.CharWidth;
							var charHeight = driver.CharHeight;
							logger.Debug(() => $"charHeight = {charHeight}; charWidth = {charWidth}");
							var array = item.Content.Split(new[]
							{
								"\r\n",
								"\r",
								"\n",String.Empty
							}, StringSplitOptions.None);
							var startIndex = 0;
							for (; startIndex < array.Length; startIndex++)
							{
								var content2 = array[startIndex];
								// Each source line is wrapped to charWidth characters with the
								// item's WrapType; empty pieces are skipped and trailing 0x06
								// characters are trimmed before printing.
								var enumerable = content2.WrapStringByLines(charWidth, item.WrapType).ToList();
								if (enumerable != null && enumerable.Count != 0)
								{
									foreach (var item2 in enumerable)
									{
										if (string.IsNullOrEmpty(item2))
											continue;
										driver.UseReceiptRibbon = true;
										driver.StringForPrinting = item2.TrimEnd((char)0x06);
										driver.FontType = (int)item.Font;
										InvokeDeviceFunction(new Func<int>(driver.PrintStringWithFont), ref error2, false, null);
									}
								}
							}
							// Fonts with CharHeight of 2 or more get a 4-line feed after the text;
							// smaller fonts get 1 line.
							driver.StringQuantity = ((charHeight >= 2) ? 4 : 1);
							driver.UseSlipDocument = true;
							driver.UseReceiptRibbon = true;
							InvokeDeviceFunction(new Func<int>(driver.FeedDocument), ref error2, false, null);
							if (item.Cut)
								InvokeDeviceFunction(new Func<int>(driver.CutCheck), ref error2, false, new[] { CutCheckMode });
							LogDeviceMessage("PrintNonFiscal", error2);
							// Only the text path stops the loop on an error; the accumulated
							// error2 becomes the result's Error.
							if (!string.IsNullOrEmpty(error2))
								break;
						}
					}
					var deviceResult = new BaseFiscalRegisterResult
					{
						Error = error2
					};
					// The result goes through UpdateResult before it is returned, whether or not
					// printing succeeded.
					UpdateResult(deviceResult, false);
					result = deviceResult;
				}
				catch (Exception ex)
				{
					logger.Warn(ex, "PrintNonFiscal");
					result = new BaseFiscalRegisterResult
					{
						Error = "Неожиданная ошибка:" + ex.Message
					};
				}
				finally
				{
					if (Settings.ReleaseConnection)
						DisconnectDriver();
				}
			}
			return result;
		}
	}
}
