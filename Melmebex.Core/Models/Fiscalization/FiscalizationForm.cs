/*
 * Holds a fiscal registration request read from JSON and turns it into readable Russian text. The
 * request carries a registration type, reason codes, cashier and device data, registration
 * parameters, OFD, ISM and OKP server settings and a test-print flag. Ffd1_05Reason reduces the
 * reason array to one enum value by a fixed priority. GetInfo writes one titled section per
 * non-null part, each followed by a blank line. Two private AppendLine overloads drop empty
 * strings and false flags, so absent data produces no line.
 */
using System;
using System.Linq;
using System.Text;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.RemoteCommands.Responses;
using Newtonsoft.Json;

namespace Melmebex.Core.Models.Fiscalization
{
	/// <summary>
	/// Запрос фискализации
	/// </summary>
	public class FiscalizationForm : BaseCommandResponse
	{
		/// <summary>
		/// Идентификатор заявки
		/// </summary>
		[JsonProperty("formId")]
		public string FormId { get; set; }

		/// <summary>
		/// Статус заявки
		/// </summary>
		[JsonProperty("status")]
		public eFiscalizationFormStatus Status { get; set; }

		/// <summary>
		/// Код операции регистрации
		/// </summary>
		[JsonProperty("type")]
		public RegistrationType Type { get; set; }

		/// <summary>
		/// Основание для регистрации/перерегистрации/снятии с учёта
		/// </summary>
		[JsonProperty("reason")]
		public int[] Reason { get; set; }

		/// <summary>
		/// Основание для регистрации/перерегистрации/снятии с учёта
		/// </summary>
		[JsonIgnore]
		public RegistrationReason? Ffd1_05Reason
		{
			// Checks the reasons in a fixed priority order: LossFD, then DamageFD, then
			// ChangeInformation, then ChangeFD. For example, an array holding both the ChangeFD
			// and LossFD codes yields LossFD. The order of the elements in the array plays no
			// part.
			get
			{
				// A null or empty array yields null without any lookup.
				if (Reason != null && Reason.Length > 0)
				{
					if(Reason.Any(x => x == (int)RegistrationReason.LossFD))
					{
						return RegistrationReason.LossFD;
					}
					if(Reason.Any(x => x == (int)RegistrationReason.DamageFD))
					{
						return RegistrationReason.DamageFD;
					}
					if(Reason.Any(x => x == (int)RegistrationReason.ChangeInformation))
					{
						return RegistrationReason.ChangeInformation;
					}
					if (Reason.Any(x => x == (int)RegistrationReason.ChangeFD))
					{
						return RegistrationReason.ChangeFD;
					}
				}

				// Also reached when the array holds only codes outside these four.
				return null;
			}
		}

		/// <summary>
		/// Данные кассира
		/// </summary>
		[JsonProperty("cashier")]
		public RegistrationCashier Cashier { get; set; }

		/// <summary>
		/// Данные кассового устройства
		/// </summary>
		[JsonProperty("device")]
		public RegistrationDevice Device { get; set; }

		/// <summary>
		/// Параметры регистрации
		/// </summary>
		[JsonProperty("registrationParameters")]
		public RegistrationParameters Parameters { get; set; }

		/// <summary>
		/// ОФД
		/// </summary>
		[JsonProperty("ofd")]
		public RegistrationOfd OFD { get; set; }

		/// <summary>
		/// ОИСМ
		/// </summary>
		[JsonProperty("ism")]
		public RegistrationIsm ISM { get; set; }

		/// <summary>
		/// ОКП
		/// </summary>
		[JsonProperty("okp")]
		public RegistrationOkp OKP { get; set; }

		/// <summary>
		/// Флаг печати тестового заказа
		/// </summary>
		[JsonProperty("print")]
		public bool Print { get; set; } = false;

		/// <summary>
		/// Builds the summary in a fixed order: type, cashier, device, reasons, parameters, OFD,
		/// ISM, OKP and finally the print flag. A null section is left out entirely, including its
		/// blank separator line.
		/// </summary>
		public string GetInfo()
		{
			var sb = new StringBuilder();
			// The header is the description text of the registration type, taken through the
			// GetDescription helper.
			sb.AppendLine(Type.GetDescription());
			sb.AppendLine();
			RegistrationCashier cashier = Cashier;
			if (cashier != null)
			{
				sb.AppendLine("Данные кассира");
				// The string helper also skips empty strings, so an empty name prints nothing even
				// though it passes this check.
				if (Cashier.Name != null)
				{
					AppendLine(sb, "Имя кассира", Cashier.Name);
				}
				if (Cashier.Vatin != null)
				{
					AppendLine(sb, "ИНН", Cashier.Vatin);
				}
				sb.AppendLine();
			}

			if (Device != null)
			{
				sb.AppendLine("Данные кассового устройства");
				if (Device.SerialNumber != null)
				{
					AppendLine(sb, "Зав.№ ККТ", Device.SerialNumber);
				}
				if (Device.RegistrationNumber != null)
				{
					AppendLine(sb, "Рег.№ ККТ", Device.RegistrationNumber);
				}
				if (Device.FnNumber != null)
				{
					AppendLine(sb, "Зав.№ ФН", Device.FnNumber);
				}
				sb.AppendLine();
			}
			// The reason line depends on the format. When the integer value of FfdVersionEnum is 4
			// or more, the raw codes are joined, e.g. [1, 3] gives "1, 3". Otherwise, including
			// when Parameters is null, one priority-chosen description is printed. If none of the
			// four known codes is present, that value is null and the line ends after the label.
			if (Reason != null && Reason.Length != 0)
			{
				if (Parameters != null && (int)Parameters.FfdVersionEnum >= 4)
				{
					sb.AppendLine("Основания для регистрации: " + String.Join(", ", Reason));
				}
				else
				{
					sb.AppendLine("Основания для регистрации: " + Ffd1_05Reason?.GetDescription());
				}

				sb.AppendLine();
			}

			if (Parameters != null)
			{
				sb.AppendLine("Параметры регистрации");
				if (Parameters.CompanyName != null)
				{
					AppendLine(sb, "Наименование компании", Parameters.CompanyName);
				}
				if (Parameters.CompanyInn != null)
				{
					AppendLine(sb, "ИНН компании", Parameters.CompanyInn);
				}
				if (Parameters.InstallAddress != null)
				{
					AppendLine(sb, "Адрес установки ККТ", Parameters.InstallAddress);
				}
				if (Parameters.InstallPlace != null)
				{
					AppendLine(sb, "Место установки для А/М", Parameters.InstallPlace);
				}
				if (Parameters.EmailSender != null)
				{
					AppendLine(sb, "Адрес отправителя", Parameters.EmailSender);
				}
				if (Parameters.MachineNumber != null)
				{
					AppendLine(sb, "Зав.№ для А/М", Parameters.MachineNumber);
				}
				if (Parameters.FnsUrl != null)
				{
					AppendLine(sb, "Адрес ФНС", Parameters.FnsUrl);
				}
				// Boolean flags print as "Name: Да" and are left out when false.
				if (Parameters.OfflineMode)
				{
					AppendLine(sb, "Режим офлайн", Parameters.OfflineMode);
				}
				if (Parameters.MachineInstallation)
				{
					AppendLine(sb, "Признак для осуществления расчетов в автоматах", Parameters.MachineInstallation);
				}
				if (Parameters.Bso)
				{
					AppendLine(sb, "Признак применения БСО", Parameters.Bso);
				}
				if (Parameters.Encryption)
				{
					AppendLine(sb, "Признак шифрования", Parameters.Encryption);
				}
				if (Parameters.Service)
				{
					AppendLine(sb, "Признак предоставления услуг", Parameters.Service);
				}
				if (Parameters.Excise)
				{
					AppendLine(sb, "Признак подакцизных товаров", Parameters.Excise);
				}
				if (Parameters.Gambling)
				{
					AppendLine(sb, "Признак проведения азартных игр", Parameters.Gambling);
				}
				if (Parameters.Lottery)
				{
					AppendLine(sb, "Признак проведения лотерей", Parameters.Lottery);
				}
				if (Parameters.PawnShop)
				{
					AppendLine(sb, "Признак ломбарда", Parameters.PawnShop);
				}
				if (Parameters.Marking)
				{
					AppendLine(sb, "Признак реализации без маркировки", Parameters.Marking);
				}
				if (Parameters.Insurance)
				{
					AppendLine(sb, "Признак услуг страхования", Parameters.Insurance);
				}
				if (Parameters.AutoMode != null)
				{
					AppendLine(sb, "Признак автомат. режима", Parameters.AutoMode);
				}
				if (Parameters.Internet)
				{
					AppendLine(sb, "Признак интернет-магазина", Parameters.Internet);
				}

				// A null or empty taxation array passes String.Empty, which the helper drops, so
				// the whole line is omitted. The Agents line below follows the same rule.
				AppendLine(sb, "Системы налогообложения ", Parameters.TaxationTypes != null && Parameters.TaxationTypes.Length > 0 ? String.Join(", ", Parameters.TaxationTypes.Select(x => x.GetDescription())) : String.Empty);
				AppendLine(sb, "Агенты ", Parameters.Agents != null ? Parameters.Agents.GetDescription() : String.Empty);
				AppendLine(sb, "Формат ФН ", Parameters.FfdVersion);
				sb.AppendLine();
			}


			if (OFD != null)
			{
				sb.AppendLine("ОФД");
				if (OFD.Name != null)
				{
					AppendLine(sb, "Название ОФД", OFD.Name);
				}
				if (OFD.Inn != null)
				{
					AppendLine(sb, "ИНН", OFD.Inn);
				}
				if (OFD.Server != null)
				{
					AppendLine(sb, "Сервер", OFD.Server);
				}
				// The port is always printed, because the helper only drops null or empty strings.
				// A port of 0 still gives "Порт : 0", with the label's trailing space.
				AppendLine(sb, "Порт ", OFD.Port.ToString());
				if (OFD.Dns != null)
				{
					AppendLine(sb, "DNS ОФД", OFD.Dns);
				}
				sb.AppendLine();
			}

			if (ISM != null)
			{
				sb.AppendLine("ОИСМ");
				if (ISM.Server != null)
				{
					AppendLine(sb, "Сервер", ISM.Server);
				}
				AppendLine(sb, "Порт ", ISM.Port.ToString());
				sb.AppendLine();
			}

			if (OKP != null)
			{
				sb.AppendLine("ОКП");
				if (OKP.Server != null)
				{
					AppendLine(sb, "Сервер", OKP.Server);
				}
				AppendLine(sb, "Порт ", OKP.Port.ToString());
				sb.AppendLine();
			}

			// Unlike the other flags, this one is always written, as either "Да" or "Нет".
			sb.AppendLine("Печатать тестовую квитанцию: " + (Print ? "Да" : "Нет"));

			return sb.ToString();
		}

		/// <summary>
		/// Writes "name: value". A null or empty value writes nothing.
		/// </summary>
		private void AppendLine(StringBuilder sb, string name, string value)
		{
			if (String.IsNullOrEmpty(value))
			{
				return;
			}
			sb.AppendLine(name + ": " + value);
		}

		/// <summary>
		/// A false value writes nothing, so no "Нет" is ever produced for these flags. A true value
		/// writes "name: Да".
		/// </summary>
		private void AppendLine(StringBuilder sb, string name, bool value)
		{
			if (!value)
			{
				return;
			}
			sb.AppendLine(name + ": " + "Да");
		}
	}
}
