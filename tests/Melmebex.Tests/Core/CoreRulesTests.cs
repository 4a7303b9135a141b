using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Newtonsoft.Json;
using Xunit;

namespace Melmebex.Tests.Core
{
    public class CoreRulesTests
    {
        [Theory]
        [InlineData("OpenShift", typeof(OpenCloseShiftCommandResponse))]
        [InlineData("RegisterSale", typeof(RegisterCheckInfo))]
        [InlineData("RegisterCheck", typeof(RegisterCheckInfo))]
        [InlineData("CashOut", typeof(CashInOutComeCommandResponse))]
        [InlineData("PrintCheck", typeof(PrintDocumentByNumberCommandResponse))]
        [InlineData("PrintNonFiscal", typeof(PrintNonFiscalCommandResponse))]
        [InlineData("PrintSlip", typeof(PrintSlipCommandResponse))]
        [InlineData("SetDateTime", typeof(SetDateTimeCommandResponse))]
        [InlineData("CardPay", typeof(CardPayCommand))]
        [InlineData("RefundCardPay", typeof(CancelCardPayCommand))]
        [InlineData("ZReport", typeof(AcquiringReportResponse))]
        [InlineData("AcquiringReportState", typeof(CurrentStateReportResponse))]
        public void RemoteCommandJsonBecomesItsSubclass(string command, Type expected)
        {
            var id = Guid.NewGuid();
            var commands = Helpers.GetRemoteCommandsFromJson($"{{\"result\":[{{\"id\":\"{id}\",\"command\":\"{command}\",\"amount\":12.5}}]}}");

            Assert.IsType(expected, Assert.Single(commands));
            Assert.Equal(id, commands[0].Id);
        }

        [Fact]
        public void UnknownRemoteCommandIsKeptWithItsId()
        {
            var id = Guid.NewGuid();
            var command = Assert.Single(Helpers.GetRemoteCommandsFromJson($"{{\"result\":[{{\"id\":\"{id}\",\"command\":\"NoSuchCommand\"}}]}}"));

            Assert.Equal(id, command.Id);
            Assert.Equal(eCommandType.Unknown, command.CommandType);
        }

        private static RegisterCheckInfo Receipt(string cashierInn) => new RegisterCheckInfo
        {
            Type = eReceiptType.SELL,
            CashierName = "Иванов",
            CashierInn = cashierInn,
            Positions = new List<CheckPosition> { new CheckPosition { Name = "Хлеб", Price = 50, Quantity = 2, Tax = eTaxType.Vat10 } },
            Payments = new List<Payment> { new Payment { Method = ePaymentType.CASH, Amount = 100 } }
        };

        [Fact]
        public void ValidateCheckInfoAcceptsAGoodReceiptAndRejectsABadCashierInn()
        {
            SaleResult result = null;
            Assert.True(Receipt("500100732259").ValidateCheckInfo(ref result));
            Assert.Equal(100, Receipt("500100732259").Total);

            result = null;
            Assert.False(Receipt("12345678").ValidateCheckInfo(ref result));
            Assert.Contains("ИНН кассира", result.Error);
        }

        [Theory]
        [InlineData(60, 2, eTaxType.Vat20, 20)]
        [InlineData(110, 1, eTaxType.Vat110, 10)]
        [InlineData(99.99, 1, eTaxType.VatNo, 99.99)]
        public void CalculateTaxTakesTheRateOutOfTheCost(double price, double quantity, eTaxType tax, double expected)
        {
            Assert.Equal((decimal)expected, Math.Round(((decimal)price).CalculateTax((decimal)quantity, tax), 2));
        }

        private static string Tlv(int tag, byte[] value) =>
            BitConverter.ToString(BitConverter.GetBytes((ushort)tag).Concat(BitConverter.GetBytes((ushort)value.Length)).Concat(value).ToArray()).Replace("-", "");

        [Fact]
        public void ReceiptTlvsAreParsedByTag()
        {
            var hex = Tlv(1020, BitConverter.GetBytes(12345L).Take(5).ToArray())
                + Tlv(1040, BitConverter.GetBytes(42))
                + Tlv(1077, System.Text.Encoding.ASCII.GetBytes("3612074583"))
                + Tlv(1023, BitConverter.GetBytes(2.5d));

            var tlvs = TLVHelper.ParseTLVFromHEX(hex);

            Assert.Equal(new[] { 1020, 1040, 1077, 1023 }, tlvs.Select(x => x.Tag));
            Assert.Equal("123.45", tlvs[0].ValueString);
            Assert.Equal(42u, uint.Parse(tlvs[1].ValueString));
            Assert.Equal("3612074583", tlvs[2].ValueString);
            Assert.Equal(2.5d, tlvs[3].Value);
        }

        [Fact]
        public void SettingsAreSavedWithTokenAndConnectionEncrypted()
        {
            SettingsDataManager.Settings.Token = "secret-token";
            SettingsDataManager.Settings.Connection = "http://127.0.0.1:5000";
            SettingsDataManager.SaveSettings();

            var json = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), Consts.SETTINGS_FILE_NAME));
            var read = JsonConvert.DeserializeObject<Settings>(json);
            var saved = Newtonsoft.Json.Linq.JObject.Parse(json);

            Assert.DoesNotContain("secret-token", (string)saved["Token"]);
            Assert.DoesNotContain("127.0.0.1", (string)saved["Connection"]);
            Assert.Equal("secret-token", read.Token);
            Assert.Equal("http://127.0.0.1:5000", read.Connection);
        }

        [Theory]
        [InlineData("4006381333931", true)]
        [InlineData("4006381333932", false)]
        [InlineData("400638133393", false)]
        public void Ean13BarcodeIsCheckedBySizeAndCheckDigit(string content, bool valid)
        {
            var slip = new PrintSlipCommandResponse { Items = new List<PrintSlipItem> { new PrintSlipItem { Type = ePrintType.Barcode, BarcodeType = eBarcodeType.EAN13, Content = content } } };

            Assert.Equal(valid, slip.BarcodesIsValid(out var result));
            Assert.Equal(valid, string.IsNullOrEmpty(result.Error));
        }

        [Fact]
        public void ToJsonWritesPublicStringFields()
        {
            Assert.Contains("\"Name\": \"x\"", new FieldHolder { Name = "x" }.ToJson());
        }

        public class FieldHolder
        {
            public string Name;
        }
    }
}
