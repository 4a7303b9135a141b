/*
 * Gathers identity and state data from the fiscal register and maps device codes onto the shared
 * enums. ReadDeviceInfo sends a series of independent queries over the shared connection and
 * caches the combined answer in lastResult. FillResult and GetResult both fill that cache on
 * demand. FillResult copies the cached fields and then asks the device directly for its clock and
 * cash balance. TryReadStatus inspects the device status and may send a follow-up command for an
 * open document, reporting any error through its out parameter. The remaining private helpers turn
 * raw enum values into tax, agent and report values.
 */
using Melmebex.Core.Devices.Interfaces;
using System;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.VikiPrint.Enums;

namespace Melmebex.FiscalRegister.VikiPrint;

public partial class VikiPrintFiscalRegister : GenericDevice<IFiscalRegister>, IFiscalRegister
{
    #region internal

    /// <summary>
    /// Maps the taxation enum by its integer value. Values above Constants.ach(12) are handled
    /// first, and only two exact values there get their own Phase. The switch then works on the
    /// value offset by Constants.ach(1), so case 0 matches a value of exactly Constants.ach(1). Any
    /// value not matched by an earlier step, including values above the threshold that are not one
    /// of the two listed, ends on the fallback Phase.
    /// </summary>
    private Phase ToTaxMode(eTaxationType taxation)
    {
        var value = (int)taxation;
        if (value > Constants.ach(12))
        {
            if (value == Constants.ach(14)) return (Phase)Constants.ach(3);
            if (value == Constants.ach(18)) return (Phase)Constants.ach(5);
            return (Phase)Constants.ach(0);
        }

        switch (value - Constants.ach(1))
        {
            case 0:
                return (Phase)Constants.ach(0);
            case 1:
                return (Phase)Constants.ach(1);
            case 2:
                return (Phase)Constants.ach(0);
            case 3:
                return (Phase)Constants.ach(9);
        }

        // This test is never reached by values above Constants.ach(12), since that branch has
        // already returned.
        if (value == Constants.ach(12)) return (Phase)Constants.ach(7);
        return (Phase)Constants.ach(0);
    }

    /// <summary>
    /// When ignoreDriverVersion is true, an empty cache is not filled here. The method then logs a
    /// warning and leaves result untouched.
    /// </summary>
    private void FillResult(BaseFiscalRegisterResult result, bool ignoreDriverVersion = false)
    {
        try
        {
            if (lastResult is null && !ignoreDriverVersion)
            {
                ReadDeviceInfo();
            }
            if (lastResult is null)
            {
                logger.Warn(ResourceStrings.GetString(45558));
                return;
            }

            // The identity fields come from the cache as they are, without asking the device
            // again. Only the clock and the cash balance below are queried on each call.
            result.DriverVersion = lastResult.DriverVersion;
            result.Kkm = lastResult.Kkm;
            result.ModelName = lastResult.ModelName;
            result.SerialNumber = lastResult.SerialNumber;
            result.FirmwareVersion = lastResult.FirmwareVersion;
            result.FnNumber = lastResult.FnNumber;
            result.RegNumber = lastResult.RegNumber;
            result.OfdInn = lastResult.OfdInn;
            result.InstallAdress = lastResult.InstallAdress;
            result.FfdVersion = lastResult.FfdVersion;
            result.FnEnd = lastResult.FnEnd;
            result.OfdName = lastResult.OfdName;
            result.CompanyInn = lastResult.CompanyInn;
            result.LineLength = lastResult.LineLength;

            // The device clock is read live. If the reply fails or carries no timestamp,
            // DateTimeKkm keeps whatever value the caller's object already held.
            var getDateTimeResult = new TimestampRecord(connection.Process(new PrintCommand((eCommandType)Constants.ach(27), new byte[Constants.ach(0)]), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (getDateTimeResult.Frame.IsSuccess)
            {
                if (getDateTimeResult.Timestamp.HasValue)
                {
                    result.DateTimeKkm = getDateTimeResult.Timestamp.Value;
                }
            }

            // On success the new balance is written into the cache first. On failure the last
            // cached balance is still copied out, so the caller gets a stale value rather than
            // nothing.
            var getStatusResult = new ReplyData(connection.Process(new OptionalValueCommand((StatusCode)Constants.ach(19), default(int?)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (getStatusResult.Packet.IsSuccess)
            {
                lastResult.CashBalance = getStatusResult.Amount.GetValueOrDefault();
            }
            result.CashBalance = lastResult.CashBalance;
        }
        catch (Exception ex)
        {
            logger.Warn(ex, ResourceStrings.GetString(45341));
        }
    }

    private void ReadDeviceInfo()
    {
        // The result is built in a local object and published to lastResult only at the end. An
        // exception in any query therefore keeps the previous cache instead of replacing it with a
        // partial one.
        var result = new BaseFiscalRegisterResult();
        try
        {
            result.DriverVersion = SoftwareVersion;
            result.Kkm = Name;

            // Each query is checked on its own success flag. A failed reply simply leaves that
            // field at its default and the remaining queries still run.
            var deviceInfoResult = new ReplyData(connection.Process(new OptionalValueCommand((StatusCode)Constants.ach(1), default(int?)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (deviceInfoResult.Packet.IsSuccess)
            {
                result.SerialNumber = deviceInfoResult.Message;
            }
            var deviceNameResult = new ReplyData(connection.Process(new OptionalValueCommand((StatusCode)Constants.ach(11), default(int?)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (deviceNameResult.Packet.IsSuccess)
            {
                result.ModelName = deviceNameResult.Message;
            }
            var getVersionResult = new ReplyData(connection.Process(new OptionalValueCommand((StatusCode)Constants.ach(36), default(int?)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (getVersionResult.Packet.IsSuccess)
            {
                result.FirmwareVersion = getVersionResult.Message;
            }

            var expandedStatus = new ReplyData(connection.Process(new OptionalValueCommand((StatusCode)Constants.ach(51), default(int?)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (expandedStatus.Packet.IsSuccess)
            {
                result.FnEnd = expandedStatus.Timestamp; //дата окончания ФН
            }
            // These parameter replies are parsed as FiscalResponse, which reports success through
            // Frame rather than Packet.
            var fiscalParams = new FiscalResponse(connection.Process(new NumericParamsCommand(Constants.ach(1), Constants.ach(0), Constants.ach(0)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)), Constants.ach(0));

            if (fiscalParams.Frame.IsSuccess)
            {
                result.FnNumber = fiscalParams.Payload;
            }

            var ffdParams = new FiscalResponse(connection.Process(new NumericParamsCommand(Constants.ach(51), Constants.ach(0), Constants.ach(0)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)), Constants.ach(0));
            if (ffdParams.Frame.IsSuccess)
            {
                // The null-conditional leaves FfdVersion null when the reply carries no item data,
                // even if the frame succeeded.
                result.FfdVersion = ffdParams.ItemData?.Label;
            }

            var regNumberResult = new ReplyData(connection.Process(new OptionalValueCommand((StatusCode)Constants.ach(3), default(int?)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (regNumberResult.Packet.IsSuccess)
            {
                result.RegNumber = regNumberResult.Message;
            }

            // ReplyParser reports success through Request, unlike ReplyData and FiscalResponse.
            var ofdInnResult = new ReplyParser(connection.Process(new IntegerCommand(Constants.ach(52), Constants.ach(0)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (ofdInnResult.Request.IsSuccess)
            {
                result.OfdInn = ofdInnResult.Text;
            }

            result.InstallAdress = ReadHeaderText();

            var companyResult = new ReplyData(connection.Process(new OptionalValueCommand((StatusCode)Constants.ach(7), default(int?)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (companyResult.Packet.IsSuccess)
            {
                result.CompanyInn = companyResult.Message;
            }

            var ofdNameResult = new ReplyParser(connection.Process(new IntegerCommand(Constants.ach(53), Constants.ach(0)), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));

            if (ofdNameResult.Request.IsSuccess)
            {
                result.OfdName = ofdNameResult.Text;
            }

            // This is the only query here that passes a value with its status code. The others
            // send a null int?.
            var lineLength = new ReplyData(connection.Process(new OptionalValueCommand((StatusCode)Constants.ach(16), new int?(Constants.ach(1))), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
            if (lineLength.Packet.IsSuccess)
            {
                // A successful reply without a quantity gives a line length of zero.
                result.LineLength = lineLength.Quantity.GetValueOrDefault();
            }

            logger.Info(string.Format(ResourceStrings.GetString(45392), result));
            // CashBalance is not queried in this method. A freshly cached result holds the default
            // balance until FillResult reads it from the device.
            lastResult = result;
        }
        catch (Exception ex)
        {
            logger.Warn(ex, ResourceStrings.GetString(45439));
        }
    }

    /// <summary>
    /// Обновление данного ккм
    /// </summary>
    private BaseFiscalRegisterResult GetResult()
    {
        // The device is read only when nothing is cached. Later calls return the cached object
        // until something else replaces lastResult.
        if (lastResult is null) ReadDeviceInfo();
        return lastResult!;
    }

    private bool TryReadStatus(out string errorText)
    {
        var result = false;

        try
        {
            // errorText is set before any device call, so every return path out of the try block
            // has a defined value.
            errorText = string.Empty;
            var status = ReadStatus();
            if (status is null)
            {
                return Constants.ach(1) != 0;
            }

            logger.Info(ResourceStrings.GetString(52907) + status.ToJson(Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(1) != 0));

            // The date command is sent when this feature flag is set. Its reply is not checked, so
            // a failure there does not change the outcome.
            if (status.Details.HasFlag((Features)Constants.ach(1)))
            {
                logger.Info(ResourceStrings.GetString(52922));
                connection.Process(new CurrentDateCommand(), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6));
            }

            // Only one document branch runs. The header is compared against Constants.ach(12)
            // first, and each branch returns the outcome of validating its own reply.
            if (status.Document is not null && (int)status.Document.Header == Constants.ach(12))
            {
                logger.Info(ResourceStrings.GetString(52957));
                var info = new DocumentInfo(connection.Process(new RegisterCheckInfoCommand(new RegisterCheckInfo()), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6)));
                logger.Info(string.Format(ResourceStrings.GetString(52808), info));
                ValidateResult(info.Response, ref errorText);
                // Success means ValidateResult left errorText empty. Any text it wrote is passed
                // back to the caller as the reason.
                return string.IsNullOrEmpty(errorText);
            }

            if (status.Document is not null && (int)status.Document.Header == Constants.ach(1))
            {
                var message = connection.Process(new PrintCommand((eCommandType)Constants.ach(50), new byte[Constants.ach(0)]), Constants.ach(0) != 0, Constants.ach(0) != 0, Constants.ach(6));
                ValidateResult(message, ref errorText);
                return string.IsNullOrEmpty(errorText);
            }

            // When the status needs no document handling, errorText is still empty here, so result
            // becomes true.
            result = string.IsNullOrEmpty(errorText);
        }
        catch (Exception ex)
        {
            logger.Warn(ex, ResourceStrings.GetString(52835));
            // The exception message becomes the error text handed back to the caller.
            errorText = ex.Message;
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Starts from the Constants.ach(0) value and ORs in one agent bit for each ValueFlags bit that
    /// is set. Several flags can combine, and setting the same bit twice has no further effect. The
    /// return type is nullable, but every path returns a value.
    /// </summary>
    private eAgentSign? GetAgentSign(ValueFlags flags)
    {
        var agentSign = (eAgentSign)Constants.ach(0);
        if (flags.HasFlag((ValueFlags)Constants.ach(49)))
        {
            agentSign = (eAgentSign)((int)agentSign | Constants.ach(1));
        }
        if (flags.HasFlag((ValueFlags)Constants.ach(54)))
        {
            agentSign = (eAgentSign)((int)agentSign | Constants.ach(9));
        }
        if (flags.HasFlag((ValueFlags)Constants.ach(55)))
        {
            agentSign |= (eAgentSign)Constants.ach(3);
        }
        if (flags.HasFlag((ValueFlags)Constants.ach(56)))
        {
            agentSign |= (eAgentSign)Constants.ach(12);
        }
        if (flags.HasFlag((ValueFlags)Constants.ach(57)))
        {
            agentSign |= (eAgentSign)Constants.ach(14);
        }
        if (flags.HasFlag((ValueFlags)Constants.ach(57)))
        {
            agentSign |= (eAgentSign)Constants.ach(14);
        }
        if (flags.HasFlag((ValueFlags)Constants.ach(58)))
        {
            agentSign |= (eAgentSign)Constants.ach(18);
        }
        if (flags.HasFlag((ValueFlags)Constants.ach(59)))
        {
            agentSign |= (eAgentSign)Constants.ach(48);
        }

        return agentSign;
    }

    /// <summary>
    /// Device codes 0 to 7 each have their own ReportFlags value. Any other code gets the same
    /// value as code 3.
    /// </summary>
    private ReportFlags MapStatusCode(uint code)
    {
        return code switch
        {
            0 => (ReportFlags)Constants.ach(50),
            1 => (ReportFlags)Constants.ach(1),
            2 => (ReportFlags)Constants.ach(60),
            3 => (ReportFlags)Constants.ach(9),
            4 => (ReportFlags)Constants.ach(16),
            5 => (ReportFlags)Constants.ach(15),
            6 => (ReportFlags)Constants.ach(61),
            7 => (ReportFlags)Constants.ach(32),
            _ => (ReportFlags)Constants.ach(9)
        };
    }

    #endregion
}
