/*
 * Holds a fiscal device's reply to one command and checks its framing. Create uses the byte
 * constructor when bytes are given and otherwise yields a NoAnswer reply with empty Data.
 * ParseAnswer accepts a lone 6 for CheckConnection, drops a leading 5, requires 2 at the start,
 * checks the byte read at position 2 against the command code, then takes the byte at position 4
 * as the error code. Data is filled only on success; ToString dumps the raw bytes as text and hex
 * for logging.
 */
using System;
using System.Linq;
using System.Text;
using Melmebex.FiscalRegister.VikiPrint.Enums;
using NLog;

namespace Melmebex.FiscalRegister.VikiPrint
{
	/// <summary>Ответ на команду СО</summary>
	internal class FiscalMessage
	{
		/// <summary>
		/// Chains first so commandType and the empty Data are set before ParseAnswer runs; the
		/// Success set here is overwritten by every ParseAnswer path except a zero-length payload,
		/// where the parsed error code is already Success.
		/// </summary>
		protected FiscalMessage(eCommandType commandType, Byte[] bytes) : this(commandType)
		{
			this.ErrorCode = eErrorCode.Success;
			this.rawBytes = bytes;
			this.ParseAnswer();
		}

		protected FiscalMessage(eCommandType commandType)
		{
			this.ErrorCode = eErrorCode.NoAnswer;
			this.commandType = commandType;
			this.Data = new Byte[0];
		}

		public eErrorCode ErrorCode { get => this.errorCode; private set => this.errorCode = value; }

		public Boolean IsSuccess => this.ErrorCode == eErrorCode.Success;

		public eCommandType CommandType => this.commandType;

		public Byte[] Data { get => this.data; private set => this.data = value; }

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private eErrorCode errorCode;
		private readonly eCommandType commandType;
		private Byte[] data;
		protected Byte[] rawBytes;

		private void ParseAnswer()
		{
			// This check runs before the nine-byte minimum, so a single 6 byte is enough for
			// CheckConnection.
			if (this.CommandType == eCommandType.CheckConnection && this.rawBytes != null && this.rawBytes.Length > 0 && this.rawBytes[0] == 6)
			{
				this.ErrorCode = eErrorCode.Success;
				return;
			}

			if (this.rawBytes == null || this.rawBytes.Length < 9)
			{
				this.ErrorCode = eErrorCode.NoAnswer;
				return;
			}

			if (this.rawBytes[0] == 5)
				this.rawBytes = this.rawBytes.Skip(1).ToArray();

			if (this.rawBytes[0] != 2)
			{
				this.ErrorCode = eErrorCode.WrongAnswer;
				return;
			}

			if (ByteConversionExtensions.TryReadByte(this.rawBytes, out Byte commandByte, 2))
			{
				if (commandByte != (Int32)this.CommandType)
				{
					this.ErrorCode = eErrorCode.WrongCommand;
					return;
				}
			}
			else
			{
				logger.Warn("Пришел неверный ответ");
				this.ErrorCode = eErrorCode.WrongAnswer;
				return;
			}

			if (!ByteConversionExtensions.TryReadByte(this.rawBytes, out Byte errorByte, 4))
			{
				logger.Warn("Недостатко данных для разбора длины информации об ошибке");
				this.ErrorCode = eErrorCode.WrongAnswer;
				return;
			}

			// The byte is cast straight to the enum, so any value other than Success, listed or
			// not, ends parsing with Data empty.
			this.ErrorCode = (eErrorCode)errorByte;
			if (this.ErrorCode != eErrorCode.Success) return;

			// Payload is what remains after nine framing bytes; a 12-byte frame copies 3 bytes
			// from offset 6.
			Int32 dataLength = this.rawBytes.Length - 9;
			if (dataLength == 0) return;

			this.Data = new Byte[dataLength];
			Array.Copy(this.rawBytes, 6, this.Data, 0, dataLength);
		}

		public override String ToString()
		{
			String commandMnemo = "Ответ на команду {0}. Status: {1}{2}";
			Object command = this.CommandType;
			String resultValue = this.ErrorCode == eErrorCode.Success
				? "Выполнено"
				: String.Format("Ошибка {0} = {1}", this.ErrorCode, (Int32)this.ErrorCode);

			String messageDump;
			// rawBytes is null when Create got no bytes, and empty when an empty array was passed.
			if (this.rawBytes != null && this.rawBytes.Any())
				messageDump = String.Format(
					Environment.NewLine + "Пришедшее" + Environment.NewLine + "{0}" + Environment.NewLine + "длиной {1}" + Environment.NewLine + "в hex {2}",
					Encoding.GetEncoding(1251).GetString(this.rawBytes),
					this.rawBytes.Length,
					BitConverter.ToString(this.rawBytes));
			else
				messageDump = Environment.NewLine + "Пришло 0 байт, видимо, касса в бутлоадере";

			return String.Format(commandMnemo, command, resultValue, messageDump);
		}

		/// <summary>
		/// An empty array still takes the byte constructor; ParseAnswer then sets NoAnswer because
		/// it is shorter than nine bytes.
		/// </summary>
		public static FiscalMessage Create(eCommandType commandType, Byte[] bytes = null)
		{
			if (bytes != null)
				return new FiscalMessage(commandType, bytes);
			return new FiscalMessage(commandType);
		}
	}
}
