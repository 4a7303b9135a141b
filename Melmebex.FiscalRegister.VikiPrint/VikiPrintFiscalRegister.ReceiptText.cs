/*
 * Turns a list of TLV records into a plain-text receipt, using a line width taken from
 * GetLineWidth. BuildReceipt picks one of two layouts. The choice depends on whether any record
 * matches IsTlvTag7 and on a format flag. It then passes one ReceiptBuilder to AppendItemDetails,
 * AppendHeader and AppendTotals, and each of them appends lines in the order it is called. The
 * format flag comes from a record matched by IsTlvTag8, or else from the cached lastResult, which
 * ReadDeviceInfo may fill in. AppendTotals also sends a command through connection while the
 * receipt is being built.
 */
using System.Collections.Generic;
using System.Linq;
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.FiscalRegister.VikiPrint
{
    public partial class VikiPrintFiscalRegister :
        Melmebex.Core.Models.Devices.GenericDevice<Melmebex.Core.Devices.Interfaces.IFiscalRegister>,
        Melmebex.Core.Devices.Interfaces.IFiscalRegister,
        Melmebex.Core.Devices.Interfaces.IDevice,
        System.IDisposable
    {
        #region Methods

        /// <summary>
        /// Returns builder.Receipt after all lines are appended. When hasTag7 and isOldFormat are
        /// both true, it takes an early-return path that skips the per-item loop entirely.
        /// </summary>
        private string BuildReceipt(List<TLVData> tlvDatas)
        {
            ReceiptBuilder builder = new ReceiptBuilder((int)GetLineWidth(Constants.Get(1)));
            bool hasTag7 = tlvDatas.Any(DelegateCache.Instance.IsTlvTag7);
            TLVData versionTlv = tlvDatas.FirstOrDefault(DelegateCache.Instance.IsTlvTag8);
            // Starts as true, so if there is neither a version record nor device info, the
            // old-format layout is assumed.
            bool isOldFormat = true;

            if (versionTlv != null)
            {
                // The version record wins over device info. A value below Constants.Get(7) selects
                // the old format.
                isOldFormat = (byte)versionTlv.Value < Constants.Get(7);
            }
            else
            {
                // ReadDeviceInfo is called only when nothing is cached. lastResult is checked
                // again afterwards because it can still be null.
                if (lastResult == null)
                {
                    ReadDeviceInfo();
                }

                if (lastResult != null)
                {
                    isOldFormat = (int)lastResult.FfdVersionValue < Constants.Get(3);
                }
                else
                {
                    // Only a warning is logged here, and isOldFormat keeps its default of true.
                    logger.Warn(ResourceStrings.GetString(52384));
                }
            }

            builder.AppendLine(ResourceStrings.GetString(52427), eAlignType.Center);
            // The third argument to ExtractTlvText depends on hasTag7, so this centred line
            // differs between the two layouts.
            builder.AppendLine(ExtractTlvText(tlvDatas, Constants.Get(65), (hasTag7 ? ResourceStrings.GetString(52470) : ResourceStrings.GetString(52446)) + ResourceStrings.GetString(52232), ResourceStrings.GetString(52235), false, false), eAlignType.Center);
            builder.AppendLine(ExtractTlvText(tlvDatas, Constants.Get(66), ResourceStrings.GetString(52245), null, false, false), eAlignType.Left);

            // In the old layout the lines for tags 67, 68 and 69 come before the item details.
            // There are no per-item lines, and the method returns before the shared ending below.
            if (hasTag7 && isOldFormat)
            {
                builder.AppendLine(ResourceStrings.GetString(52251), ExtractTlvText(tlvDatas, Constants.Get(67), ResourceStrings.GetString(52278), null, true, false), true);
                builder.AppendLine(ResourceStrings.GetString(52310), ExtractTlvText(tlvDatas, Constants.Get(68), ResourceStrings.GetString(52278), null, true, false), true);
                builder.AppendLine(ResourceStrings.GetString(52272), ExtractTlvText(tlvDatas, Constants.Get(69), ResourceStrings.GetString(52278), null, false, false), true);
                AppendItemDetails(tlvDatas, builder);
                AppendHeader(tlvDatas, builder);
                AppendTotals(tlvDatas, builder, hasTag7);
                return builder.Receipt;
            }

            // In the newer layout, item details come first, but only when a tag-7 record exists.
            if (hasTag7)
            {
                AppendItemDetails(tlvDatas, builder);
            }

            // Every record matched by IsTlvTag9 is treated as a nested item whose fields sit in
            // its own TlvDatas.
            foreach (TLVData item in tlvDatas.Where(DelegateCache.Instance.IsTlvTag9))
            {
                STLVData itemData = item.Value as STLVData;
                // A matching record whose value is not an STLVData is skipped without any output.
                if (itemData == null)
                {
                    continue;
                }

                builder.AppendLine(ExtractTlvText(itemData.TlvDatas, Constants.Get(70), null, null, false, false), eAlignType.Left);

                string leftText = ExtractTlvText(itemData.TlvDatas, Constants.Get(71), null, null, false, false);
                string middleText = ExtractTlvText(itemData.TlvDatas, Constants.Get(72), null, null, false, true);
                string rightText = ExtractTlvText(itemData.TlvDatas, Constants.Get(73), null, null, false, false);
                // Left and middle fields are padded to Constants.Get(74). For example, with a
                // width of 10, "2" becomes "2" plus nine spaces. PadRight never truncates, so a
                // longer field pushes the later columns to the right.
                string itemLine = string.Concat(
                    leftText.PadRight(Constants.Get(74)),
                    ResourceStrings.GetString(52335),
                    (ResourceStrings.GetString(52330) + middleText).PadRight(Constants.Get(74)),
                    ResourceStrings.GetString(52340),
                    rightText);

                // The assembled three-column line is right-aligned as a whole.
                builder.AppendLine(itemLine, eAlignType.Right);
                builder.AppendLine(ExtractTlvText(itemData.TlvDatas, Constants.Get(75), null, null, false, false), eAlignType.Left);
                builder.AppendLine(ExtractTlvText(itemData.TlvDatas, Constants.Get(76), null, null, false, false), eAlignType.Left);

                // Only the first discount record of an item is used. Two lines are read from its
                // nested fields.
                TLVData discountTlv = itemData.TlvDatas.FirstOrDefault(DelegateCache.Instance.IsTlvTag10);
                if (discountTlv != null)
                {
                    STLVData discountData = discountTlv.Value as STLVData;
                    if (discountData != null)
                    {
                        builder.AppendLine(ExtractTlvText(discountData.TlvDatas, Constants.Get(77), null, null, false, false), eAlignType.Left);
                        builder.AppendLine(ExtractTlvText(discountData.TlvDatas, Constants.Get(78), ResourceStrings.GetString(52336), null, false, false), eAlignType.Left);
                    }
                }

                builder.AppendLine(ExtractTlvText(itemData.TlvDatas, Constants.Get(79), ResourceStrings.GetString(52611), null, false, false), eAlignType.Left);
                builder.AppendLine(ExtractTlvText(itemData.TlvDatas, Constants.Get(80), null, null, false, false), eAlignType.Left);
            }

            // Everything from here on runs once, after the loop over items.
            builder.AppendLine(ResourceStrings.GetString(52640), eAlignType.Right);
            // The label depends on hasTag7. Unlike the old layout, the tag-69 line comes before
            // tags 67 and 68 here.
            builder.AppendLine(hasTag7 ? ResourceStrings.GetString(52272) : ResourceStrings.GetString(52660), ExtractTlvText(tlvDatas, Constants.Get(69), ResourceStrings.GetString(52278), null, false, false), true);
            builder.AppendLine(ResourceStrings.GetString(52251), ExtractTlvText(tlvDatas, Constants.Get(67), ResourceStrings.GetString(52278), null, true, false), true);
            builder.AppendLine(ResourceStrings.GetString(52310), ExtractTlvText(tlvDatas, Constants.Get(68), ResourceStrings.GetString(52278), null, true, false), true);
            // The header lines are appended after the items and just before the totals, as in the
            // old layout.
            AppendHeader(tlvDatas, builder);
            AppendTotals(tlvDatas, builder, hasTag7);
            return builder.Receipt;
        }

        /// <summary>
        /// Appends a line from tag 81, then one combined line from a nested tag-11 record if
        /// present, then a line from tag 33.
        /// </summary>
        private void AppendItemDetails(List<TLVData> tlvDatas, ReceiptBuilder builder)
        {
            builder.AppendLine(ExtractTlvText(tlvDatas, Constants.Get(81), ResourceStrings.GetString(52687), null, false, false), eAlignType.Left);

            TLVData detailsTlv = tlvDatas.FirstOrDefault(DelegateCache.Instance.IsTlvTag11);
            if (detailsTlv != null)
            {
                // If the tag-11 value is not an STLVData, no combined line is written.
                STLVData details = detailsTlv.Value as STLVData;
                if (details != null)
                {
                    TLVData firstTlv = details.TlvDatas.FirstOrDefault(DelegateCache.Instance.IsTlvTag12);
                    TLVData secondTlv = details.TlvDatas.FirstOrDefault(DelegateCache.Instance.IsTlvTag13);
                    // The separator is attached only to the first value. First "A" and second "B"
                    // give "A" + separator + "B". Only "B" gives "B". Neither gives an empty line.
                    string firstText = firstTlv == null ? string.Empty : firstTlv.ValueString + ResourceStrings.GetString(52706);
                    builder.AppendLine(firstText + (secondTlv == null ? string.Empty : secondTlv.ValueString), eAlignType.Left);
                }
            }

            builder.AppendLine(ExtractTlvText(tlvDatas, Constants.Get(33), ResourceStrings.GetString(52716), null, false, false), eAlignType.Left);
        }

        /// <summary>
        /// Writes a three-field summary line, an optional line from a device reply, and three more
        /// lines from tags 84 to 88.
        /// </summary>
        private void AppendTotals(List<TLVData> tlvDatas, ReceiptBuilder builder, bool hasTag7)
        {
            // When hasTag7 is set, the first field's third argument gets an extra resource suffix.
            // The three fields are joined with the same separator string.
            string summaryLine = string.Concat(
                ExtractTlvText(tlvDatas, Constants.Get(82), ResourceStrings.GetString(52497) + (hasTag7 ? ResourceStrings.GetString(52505) : string.Empty), null, false, false),
                ResourceStrings.GetString(52514),
                ExtractTlvText(tlvDatas, Constants.Get(69), ResourceStrings.GetString(52525), null, false, false),
                ResourceStrings.GetString(52514),
                ExtractTlvText(tlvDatas, Constants.Get(83), ResourceStrings.GetString(52528), null, false, false));
            builder.AppendLine(summaryLine, eAlignType.Left);

            // Sends an IntegerCommand to the device, and its reply supplies text for the receipt.
            // If the request fails, the line is left out and receipt building goes on.
            ReplyParser reply = new ReplyParser(connection.Process(new IntegerCommand(Constants.Get(26), 0), false, false, Constants.Get(6)));
            if (reply.Request.IsSuccess)
            {
                builder.AppendLine(ResourceStrings.GetString(52537) + reply.Text, eAlignType.Left);
            }

            builder.AppendLine(ExtractTlvText(tlvDatas, Constants.Get(84), ResourceStrings.GetString(52574), null, false, false), eAlignType.Left);
            // Tags 85 and 86 share one line, and tags 87 and 88 share the next, each pair joined
            // by the separator used in the summary line.
            builder.AppendLine(string.Concat(
                ExtractTlvText(tlvDatas, Constants.Get(85), ResourceStrings.GetString(52591), null, false, false),
                ResourceStrings.GetString(52514),
                ExtractTlvText(tlvDatas, Constants.Get(86), ResourceStrings.GetString(52593), null, false, false)), eAlignType.Left);
            builder.AppendLine(string.Concat(
                ExtractTlvText(tlvDatas, Constants.Get(87), ResourceStrings.GetString(51845), null, false, false),
                ResourceStrings.GetString(52514),
                ExtractTlvText(tlvDatas, Constants.Get(88), ResourceStrings.GetString(51843), null, false, false)), eAlignType.Left);
        }

        /// <summary>
        /// Appends six label/value lines for tags 89 to 94. All use the same resource as the third
        /// argument and pass true as the fifth argument.
        /// </summary>
        private void AppendHeader(List<TLVData> tlvDatas, ReceiptBuilder builder)
        {
            builder.AppendLine(ResourceStrings.GetString(51850), ExtractTlvText(tlvDatas, Constants.Get(89), ResourceStrings.GetString(51873), null, true, false), true);
            builder.AppendLine(ResourceStrings.GetString(51899), ExtractTlvText(tlvDatas, Constants.Get(90), ResourceStrings.GetString(51873), null, true, false), true);
            builder.AppendLine(ResourceStrings.GetString(51875), ExtractTlvText(tlvDatas, Constants.Get(91), ResourceStrings.GetString(51873), null, true, false), true);
            builder.AppendLine(ResourceStrings.GetString(51956), ExtractTlvText(tlvDatas, Constants.Get(92), ResourceStrings.GetString(51873), null, true, false), true);
            builder.AppendLine(ResourceStrings.GetString(51726), ExtractTlvText(tlvDatas, Constants.Get(93), ResourceStrings.GetString(51873), null, true, false), true);
            builder.AppendLine(ResourceStrings.GetString(51922), ExtractTlvText(tlvDatas, Constants.Get(94), ResourceStrings.GetString(51873), null, true, false), true);
        }

        #endregion Methods
    }
}
