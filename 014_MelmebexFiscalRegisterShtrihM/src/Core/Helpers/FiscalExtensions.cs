using System.Linq;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

internal static class FiscalExtensions
{
    public static eTaxationType ToTaxationMask(this eTaxationType[] srcTypes)
    {
        eTaxationType result = default;
        if (srcTypes != default)
            if (srcTypes.Any())
                foreach (eTaxationType taxType in srcTypes)
                    result |= taxType;
        return result;
    }

    public static Permissions ToRegistrationFlags(this RegistrationParameters regParams)
    {
        Permissions result = default;

        if (regParams.Encryption)
            result |= (Permissions)IntConstants.ez(1);
        if (regParams.OfflineMode)
            result |= (Permissions)IntConstants.ez(2);

        if (!string.IsNullOrEmpty(regParams.AutoMode))
            result |= (Permissions)IntConstants.ez(3);

        if (regParams.Service)
            result |= (Permissions)IntConstants.ez(4);

        if (regParams.Bso)
            result |= (Permissions)IntConstants.ez(5);

        if (regParams.Internet)
            result |= (Permissions)IntConstants.ez(6);

        return result;
    }

    public static Options ToActivityFlags(this RegistrationParameters regParams)
    {
        Options result = default;

        if (regParams.Excise)
            result |= (Options)IntConstants.ez(1);
        if (regParams.Gambling)
            result |= (Options)IntConstants.ez(2);
        if (regParams.Lottery)
            result |= (Options)IntConstants.ez(3);
        if (regParams.MachineInstallation)
            result |= (Options)IntConstants.ez(4);
        if (regParams.Marking)
            result |= (Options)IntConstants.ez(5);
        if (regParams.PawnShop)
            result |= (Options)IntConstants.ez(6);
        if (regParams.Insurance)
            result |= (Options)IntConstants.ez(7);

        return result;
    }

    public static Phase ToReasonCode(this RegistrationReason? regReason)
    {
        RegistrationReason reason = regReason.Value;

        if ((int)reason == IntConstants.ez(8))
            return (Phase)IntConstants.ez(1);

        if (reason == 0)
            return (Phase)IntConstants.ez(2);

        if ((int)reason == IntConstants.ez(1))
            return (Phase)IntConstants.ez(8);

        if ((int)reason == IntConstants.ez(2))
            return (Phase)IntConstants.ez(3);

        return default;
    }

    public static int CombineBits(this int[] values)
    {
        if (values == default || !values.Any())
            return 0;

        int result = 0;
        if (values.Length == IntConstants.ez(1))
            return values[0];

        foreach (int value in values)
            result |= value;

        return result;
    }

    public static Token ToBarcodeSymbology(this eBarcodeType barcodeType) =>
        ((int)barcodeType - IntConstants.ez(1)) switch
        {
            0 => (Token)IntConstants.ez(2),
            1 => (Token)IntConstants.ez(3),
            2 => (Token)IntConstants.ez(4),
            3 => (Token)IntConstants.ez(8),
            4 => (Token)IntConstants.ez(9),
            _ => (Token)IntConstants.ez(10)
        };

    public static Status ToBarcodeKind(this eBarcodeType printType)
    {
        if ((int)printType == IntConstants.ez(2))
            return (Status)IntConstants.ez(11);

        if ((int)printType == IntConstants.ez(8))
            return (Status)IntConstants.ez(1);

        return (Status)IntConstants.ez(10);
    }
}
