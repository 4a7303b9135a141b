/*
 * Extension methods that translate the application's registration parameters, taxation types,
 * registration reasons and barcode types into the flag and enum values of the Permissions,
 * Options, Phase, Token and Status types. Each method stands alone and can be called in any order.
 * Flag builders start from the default (empty) value and OR in numbers looked up through
 * IntConstants.Get, while the mappers pick one such number per input case.
 */
using System.Linq;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Models.Fiscalization;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

internal static class FiscalExtensions
{
    /// <summary>
    /// Combines every entry with bitwise OR, so order and duplicates do not change the result; a
    /// null or empty array yields the default value.
    /// </summary>
    public static eTaxationType ToTaxationMask(this eTaxationType[] srcTypes)
    {
        eTaxationType result = default;
        if (srcTypes != default)
            if (srcTypes.Any())
                foreach (eTaxationType taxType in srcTypes)
                    result |= taxType;
        return result;
    }

    /// <summary>
    /// Each true boolean adds one permission flag. AutoMode counts when it is any non-empty string,
    /// and all-false input returns the default value.
    /// </summary>
    public static Permissions ToRegistrationFlags(this RegistrationParameters regParams)
    {
        Permissions result = default;

        if (regParams.Encryption)
            result |= (Permissions)IntConstants.Get(1);
        if (regParams.OfflineMode)
            result |= (Permissions)IntConstants.Get(2);

        if (!string.IsNullOrEmpty(regParams.AutoMode))
            result |= (Permissions)IntConstants.Get(3);

        if (regParams.Service)
            result |= (Permissions)IntConstants.Get(4);

        if (regParams.Bso)
            result |= (Permissions)IntConstants.Get(5);

        if (regParams.Internet)
            result |= (Permissions)IntConstants.Get(6);

        return result;
    }

    /// <summary>
    /// Builds the activity flags the same way, one flag per true boolean.
    /// </summary>
    public static Options ToActivityFlags(this RegistrationParameters regParams)
    {
        Options result = default;

        if (regParams.Excise)
            result |= (Options)IntConstants.Get(1);
        if (regParams.Gambling)
            result |= (Options)IntConstants.Get(2);
        if (regParams.Lottery)
            result |= (Options)IntConstants.Get(3);
        if (regParams.MachineInstallation)
            result |= (Options)IntConstants.Get(4);
        if (regParams.Marking)
            result |= (Options)IntConstants.Get(5);
        if (regParams.PawnShop)
            result |= (Options)IntConstants.Get(6);
        if (regParams.Insurance)
            result |= (Options)IntConstants.Get(7);

        return result;
    }

    public static Phase ToReasonCode(this RegistrationReason? regReason)
    {
        // Reading Value throws InvalidOperationException when regReason is null, so callers must
        // pass a reason.
        RegistrationReason reason = regReason.Value;

        if ((int)reason == IntConstants.Get(8))
            return (Phase)IntConstants.Get(1);

        if (reason == 0)
            return (Phase)IntConstants.Get(2);

        if ((int)reason == IntConstants.Get(1))
            return (Phase)IntConstants.Get(8);

        if ((int)reason == IntConstants.Get(2))
            return (Phase)IntConstants.Get(3);

        // Any reason not matched above maps to the default Phase.
        return default;
    }

    /// <summary>
    /// Null or empty input gives 0, and otherwise the entries are ORed together; for example, {1,
    /// 4} gives 5 and {3, 1} gives 3.
    /// </summary>
    public static int CombineBits(this int[] values)
    {
        if (values == default || !values.Any())
            return 0;

        int result = 0;
        if (values.Length == IntConstants.Get(1))
            return values[0];

        foreach (int value in values)
            result |= value;

        return result;
    }

    public static Token ToBarcodeSymbology(this eBarcodeType barcodeType) =>
        ((int)barcodeType - IntConstants.Get(1)) switch
        {
            0 => (Token)IntConstants.Get(2),
            1 => (Token)IntConstants.Get(3),
            2 => (Token)IntConstants.Get(4),
            3 => (Token)IntConstants.Get(8),
            4 => (Token)IntConstants.Get(9),
            _ => (Token)IntConstants.Get(10)
        };

    /// <summary>
    /// Only two barcode types have their own Status; every other type, unknown values included,
    /// returns the IntConstants.Get(10) value.
    /// </summary>
    public static Status ToBarcodeKind(this eBarcodeType printType)
    {
        if ((int)printType == IntConstants.Get(2))
            return (Status)IntConstants.Get(11);

        if ((int)printType == IntConstants.Get(8))
            return (Status)IntConstants.Get(1);

        return (Status)IntConstants.Get(10);
    }
}
