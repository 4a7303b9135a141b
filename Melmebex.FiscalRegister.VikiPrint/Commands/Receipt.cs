/*
 * Builds the payloads for a receipt line command, sent with the ReceiptTotalAmount type, and a
 * correction receipt command, sent with the OpenReceipt type. Both write optional text through
 * PrintHelper.EncodeText and mark absent fields with a lone Constants.ach(105) byte, so field
 * positions stay fixed whatever is supplied. The correction command packs the correction type,
 * receipt type and phase into a single flag integer, merging the phase bits in through
 * SetCorrectionData before it is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melmebex.Core.Enums.Devices;
using Melmebex.Core.Models.Devices.FiscalRegister;
using Melmebex.FiscalRegister.VikiPrint.Enums;

namespace Melmebex.FiscalRegister.VikiPrint.Commands
{
	class LineItemCommand : PrintCommand
	{
		public LineItemCommand(AttributeFlags pAttributes, String pTextField1 = null, String pTextField2 = null, Phase? pPhase = null, 
            String pCorrectionBaseDoc = null)
			: base(eCommandType.ReceiptTotalAmount, getByteCommandContent(pAttributes, pTextField1, pTextField2, pPhase, pCorrectionBaseDoc))
		{
		}

		/// <summary>
		/// Field order is attributes, a constant IntToBytes(Constants.ach(0)) field, text, an
		/// always-empty field, phase, then the optional correction document number.
		/// </summary>
		private static Byte[] getByteCommandContent(AttributeFlags pAttributes, String pTextField1, String pTextField2, Phase? pPhase,
            String pCorrectionBaseDoc)
		{
			List<Byte> contentBytes = new List<byte>();

			contentBytes.AddRange(ByteConversionExtensions.IntToBytes((Int32)pAttributes, Constants.ach(0) != 0));
			contentBytes.Add((Byte)Constants.ach(105));

			contentBytes.AddRange(ByteConversionExtensions.IntToBytes(Constants.ach(0), Constants.ach(0) != 0));
			contentBytes.Add((Byte)Constants.ach(105));

			// With text the field is the encoded text plus its terminating byte; with neither text
			// only the terminating byte is written, leaving the field empty.
			if (String.IsNullOrEmpty(pTextField1) == false || String.IsNullOrEmpty(pTextField2) == false)
			{//If either text is specified
				contentBytes.AddRange(PrintHelper.EncodeText(pTextField1, pTextField2));
				contentBytes.Add((Byte)Constants.ach(105));
			}
			else
			{
				contentBytes.Add((Byte)Constants.ach(105));
			}
			// This byte is written unconditionally, producing an empty field between the text and
			// the phase.
			contentBytes.Add((Byte)Constants.ach(105));

			// A missing phase becomes an empty field rather than a zero value.
			if (pPhase.HasValue == false)
			{
				contentBytes.Add((Byte)Constants.ach(105));
			}
			else 
			{
				contentBytes.AddRange(ByteConversionExtensions.IntToBytes((Int32)pPhase.Value, Constants.ach(0) != 0));
				contentBytes.Add((Byte)Constants.ach(105));
			}

            // The correction number goes last with no trailing byte; when null or empty nothing is
            // written after the phase field.
            if (String.IsNullOrEmpty(pCorrectionBaseDoc) == false)
            {//If there is a correction document number
                contentBytes.AddRange(Encoding.GetEncoding(1251).GetBytes(pCorrectionBaseDoc));
            }

			return contentBytes.ToArray();
		}
	}

    class CorrectionReceiptCommand : PrintCommand
    {
        public CorrectionReceiptCommand(eReceiptType pReceiptType, CorrectionInfo pCorrectionInfo, System.Nullable<Phase> pPhase, String pTextField1 = null, String pTextField2 = null)
            : base(eCommandType.OpenReceipt, getByteCommandContent(pReceiptType, pTextField1, pTextField2, pCorrectionInfo, pPhase))
        {
        }

        /// <summary>
        /// Text is handled as in LineItemCommand; five empty fields, the flag integer, the base
        /// document date and the base document number follow.
        /// </summary>
        private static Byte[] getByteCommandContent(eReceiptType pReceiptType, String pTextField1, String pTextField2, CorrectionInfo pCorrectionInfo, System.Nullable<Phase> pPhase)
        {
            List<Byte> contentBytes = new List<byte>();

            if (String.IsNullOrEmpty(pTextField1) == false || String.IsNullOrEmpty(pTextField2) == false)
            {//If either text is specified
                contentBytes.AddRange(PrintHelper.EncodeText(pTextField1, pTextField2));
                contentBytes.Add((Byte)Constants.ach(105));
            }
            else
            {
                contentBytes.Add((Byte)Constants.ach(105));
            }

            contentBytes.Add((Byte)Constants.ach(105));
            contentBytes.Add((Byte)Constants.ach(105));
            contentBytes.Add((Byte)Constants.ach(105));
            contentBytes.Add((Byte)Constants.ach(105));
            contentBytes.Add((Byte)Constants.ach(105));

            // The flag value starts from Constants.ach(1) only when the correction type's integer
            // value equals Constants.ach(1), otherwise from Constants.ach(0).
            ErrorFlags _receiptType = (ErrorFlags)((Int32)pCorrectionInfo.CorrectionType == Constants.ach(1) ? Constants.ach(1) : Constants.ach(0));
            if (pReceiptType == eReceiptType.FiscalInvoice || pReceiptType == eReceiptType.NonFiscalInvoice)
            {
                _receiptType = (ErrorFlags)((Int32)_receiptType | Constants.ach(9));
            }

            // NonFiscalInvoice matches both conditions, so it receives both the Constants.ach(9)
            // and Constants.ach(48) bits.
            if (pReceiptType == eReceiptType.FiscalReceipt || pReceiptType == eReceiptType.NonFiscalInvoice)
            {
                _receiptType = (ErrorFlags)((Int32)_receiptType | Constants.ach(48));
            }

            // The phase bits are added after the receipt-type bits, so they are ORed onto
            // everything set above.
            _receiptType = SetCorrectionData(ref _receiptType, pPhase);

            contentBytes.AddRange(ByteConversionExtensions.IntToBytes((Int32)_receiptType, Constants.ach(0) != 0));
            contentBytes.Add((Byte)Constants.ach(105));

            // DateTime.MinValue is treated as no date and yields an empty field.
            if (pCorrectionInfo.CorrectionBaseDocDate == DateTime.MinValue)
            {
                contentBytes.Add((Byte)Constants.ach(105));
            }
            else
            {
                contentBytes.AddRange(ByteConversionExtensions.DateTimeToBytes(pCorrectionInfo.CorrectionBaseDocDate));
                contentBytes.Add((Byte)Constants.ach(105));
            }

            // A non-empty base number is the final field and is written with no trailing byte.
            if (String.IsNullOrEmpty(pCorrectionInfo.CorrectionBaseNumber))
            {
                contentBytes.Add((Byte)Constants.ach(105));
            }
            else
            {
                contentBytes.AddRange(Encoding.GetEncoding(1251).GetBytes(pCorrectionInfo.CorrectionBaseNumber));
            }

            return contentBytes.ToArray();
        }

        /// <summary>
        /// For each bit index from Constants.ach(0) up to Constants.ach(3), a set bit in the phase
        /// sets the bit Constants.ach(9) positions higher in the flags; bits are only set, never
        /// cleared, and a missing phase contributes no bits.
        /// </summary>
        private static ErrorFlags SetCorrectionData(ref ErrorFlags num, Phase? phase)
        {
            // BitConverter.GetBytes yields the four bytes in machine byte order, and BitArray
            // numbers bits from the lowest bit of the first byte.
            BitArray bits = new BitArray(BitConverter.GetBytes((int)num));
            Phase value = phase.HasValue ? phase.Value : (Phase)Constants.ach(0);
            BitArray bits2 = new BitArray(BitConverter.GetBytes((int)value));
            for (int f = Constants.ach(0); f < Constants.ach(3); f += Constants.ach(1))
            {
                if (bits2[f])
                {
                    bits.Set(f + Constants.ach(9), Constants.ach(1) != 0);
                }
            }
            // CopyTo packs the 32 bits back into one int, giving the merged flag value.
            int[] dests = new int[Constants.ach(1)];
            bits.CopyTo(dests, Constants.ach(0));
            return (ErrorFlags)dests[Constants.ach(0)];
        }
    }
}
