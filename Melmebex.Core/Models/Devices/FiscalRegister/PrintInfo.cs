/*
 * Groups the content and layout settings for one print item, with a default for each setting so
 * callers assign only what differs. ToString turns the whole object into JSON through the ToJson
 * helper.
 */
using Melmebex.Core.Enums.Devices.FiscalRegister;
using Melmebex.Core.Helpers;

namespace Melmebex.Core.Models.Devices.FiscalRegister
{
	public class PrintInfo
	{
		private string _content = null;
		public string Content
		{
			get
			{
				return _content;
			}
			set
			{
				_content = value;
			}
		}

		private ePrintType _printType;
		public ePrintType PrintType
		{
			get
			{
				return _printType;
			}
			set
			{
				_printType = value;
			}
		}

		private eAlignType _align;
		public eAlignType Align 
		{
			get
			{
				return _align;
			}
			set
			{
				_align = value;
			}
		}

		/// <summary>
		/// Wrapping is off unless the caller sets a wrap type.
		/// </summary>
		private eWrapType _wrapType = eWrapType.NoWrap;
		public eWrapType WrapType 
		{
			get
			{
				return _wrapType;
			}
			set
			{
				_wrapType = value;
			}
		}

		/// <summary>
		/// Defaults to 0x6; the setter stores any uint without a range check.
		/// </summary>
		private uint _font = 0x6;
		public uint Font 
		{
			get
			{
				return _font;
			}
			set
			{
				_font = value;
			}
		}

		/// <summary>
		/// A null value means no barcode type has been chosen.
		/// </summary>
		private eBarcodeType? _barcodeType = null;
		public eBarcodeType? BarcodeType 
		{
			get
			{
				return _barcodeType;
			}
			set
			{
				_barcodeType = value;
			}
		}

		private uint _delayBetweenPrint = 4;
		public uint DelayBetweenPrint
		{
			get
			{
				return _delayBetweenPrint;
			}
			set
			{
				_delayBetweenPrint = value;
			}
		}

		private bool _cut = false;
		public bool Cut 
		{
			get
			{
				return _cut;
			}
			set
			{
				_cut = value;
			}
		}

		/// <summary>
		/// Converting a PrintInfo to a string gives its settings as JSON instead of the type name.
		/// </summary>
		public override string ToString()
		{
			return this.ToJson(true, true, true, false);
		}
	}
}
