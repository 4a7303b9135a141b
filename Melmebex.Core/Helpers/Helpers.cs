/*
 * Static helpers for the connector: input validation, name-to-value mappings, file and registry
 * access with retries or fallbacks, waiting for a busy payment device, and turning server JSON
 * into remote command objects. It also compares the cash register's clock with the PC clock, can
 * correct it, and checks fiscal registration data against what the device reports. Most methods
 * catch their own exceptions, log them through the shared NLog logger, and return false, null, an
 * empty value or default(T) instead of throwing. The clock path runs HasDatetimeDifference, then
 * WriteDateToKkt, then GetDifferenceInSec, with RemainingTimeToString formatting the allowed
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using NLog;
using Melmebex.Core.Devices.Interfaces;
using Melmebex.Core.Enums;
using Melmebex.Core.Models.Fiscalization;

namespace Melmebex.Core.Helpers
{
    #region Using Directives

    using Newtonsoft.Json.Linq;

    using Melmebex.Core.Models.Devices.FiscalRegister;
    using Melmebex.Core.Models.RemoteCommands;
    using Melmebex.Core.Models.RemoteCommands.Responses;

    #endregion

    public static class Helpers
    {
        #region Fields

        /// <summary>
        /// Upper bound in milliseconds for WaitBankProcessingProcess; at its 50 ms poll interval
        /// this allows about 400 checks before it gives up.
        /// </summary>
        private static readonly int BANK_RESPONSE_TIMEOUT = 20_000;

        private static readonly string ALLOWED_CHARS = @"*-.@_0123456789QWERTYUIOPASDFGHJKLZXCVBNMqwertyuiopasdfghjklzxcvbnm";

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matches an optional leading plus followed by 10 to 15 digits and nothing else, so
        /// "+1234567890" passes while "12345" or a number with spaces or dashes fails.
        /// </summary>
        private static Regex _phoneRegex = new Regex(@"^\+?\d{10,15}$");

        /// <summary>
        /// One Random instance shared by every RandomNumericString call, so values keep coming from
        /// a single seeded sequence.
        /// </summary>
        private static Random _random = new Random();

        #endregion

        /// <summary>
        /// Device clock setter used by the time-sync path: it returns true on success and reports a
        /// failure text through error.
        /// </summary>
        public delegate bool SetDateTimeDelegate(DateTime dt, out string error);

        #region Public Methods and Operators

        /// <summary>
        /// Treats the run as the first one when the settings file is missing from the folder of the
        /// executing assembly; any failure while building the path is logged and counts as not
        /// first run.
        /// </summary>
        public static bool IsFirstRun()
        {
            var settingsFilePath = string.Empty;
            var result = false;

            try
            {
                var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                settingsFilePath = Path.Combine(assemblyPath, Consts.SETTINGS_FILE_NAME);

                result = File.Exists(settingsFilePath) == false;
            }
            catch (Exception e)
            {
                _logger.Warn(e, $@"Ошибка при определении-первый ли раз запущено ПО.");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Validity is whatever the MailAddress constructor accepts, which includes display-name
        /// forms. Only FormatException is caught, so null or empty input throws the constructor's
        /// argument exceptions to the caller.
        /// </summary>
        public static bool IsValidEmail(this string emailaddress)
        {
            try
            {
                var m = new MailAddress(emailaddress);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws ArgumentNullException from Regex.IsMatch when phone is null.
        /// </summary>
        public static bool IsCorrectPhoneNumber(this string phone)
        {
            return _phoneRegex.IsMatch(phone);
        }

        /// <summary>
        /// Case-sensitive lookup from a lowercase register key to its upper-case name; "novikassa"
        /// maps to a different token, and any unknown or null key yields an empty string.
        /// </summary>
        public static string GetKkmName(string kkm)
        {
            switch (kkm)
            {
                case "askfr":
                    return "ASKFR";
                case "incotexmarket":
                    return "INCOTEXMARKET";
                case "modellkassa":
                    return "MODELLKASSA";
                case "novikassa":
                    return "NOVIKKM";
                case "ekam":
                    return "EKAM";
            }

            return String.Empty;
        }

        /// <summary>
        /// Exact, case-sensitive match on the acquiring name; unknown text or null falls through to
        /// eAcquiringType.NotDefined.
        /// </summary>
        public static eAcquiringType GetAcquiringName(string acquiringName)
        {
            switch (acquiringName)
            {
                case "MirAcceptor":
                    {
                        return eAcquiringType.MirAcceptor;
                    }

                case "MirAcceptorT":
                    {
                        return eAcquiringType.MirAcceptorT;
                    }

                case "SBeP":
                    {
                        return eAcquiringType.SBeP;
                    }

                case "INPAS":
                    {
                        return eAcquiringType.INPAS;
                    }

                case "PaxSberbank":
                    {
                        return eAcquiringType.PaxSberbank;
                    }

                case "EmvAcceptor":
                    {
                        return eAcquiringType.EmvAcceptor;
                    }
            }

            return eAcquiringType.NotDefined;
        }

        /// <summary>
        /// Upper-cases both the trouble text and each error title, so the match is a
        /// case-insensitive substring test, and the first matching title wins. Null or empty input
        /// returns an empty string, while text that matches no title returns null, so callers must
        /// handle both.
        /// </summary>
        public static string GetTroubleSolveLink(string trouble)
        {
            if (String.IsNullOrEmpty(trouble))
            {
                return String.Empty;
            }

            if (trouble.ToUpper().Contains(NewAddressData.ERROR_TITLE.ToUpper()))
            {
                return
                    "https://support.example/kb/faq.php?id=59#Address_error";
            }

            if (trouble.ToUpper().Contains(NewPriceOrNomenclature.ERROR_TITLE.ToUpper()))
            {
                return
                    "https://support.example/kb/faq.php?id=35#NomenclatureAndPricesError";
            }

            if (trouble.ToUpper().Contains(ShiftExpired.ERROR_TITLE.ToUpper()))
            {
                return
                    "https://support.example/kb/faq.php?id=45#ShiftExpired";
            }

            return null;
        }

        /// <summary>
        /// Queries WMI's Win32_OperatingSystem class and takes the Caption of the first instance
        /// returned. If the query yields nothing the result is an empty string; any exception is
        /// logged and a fixed placeholder text is returned instead.
        /// </summary>
        public static string GetOSFriendlyName()
        {
            try
            {
                string result = string.Empty;

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject os in searcher.Get())
                {
                    result = os["Caption"].ToString();
                    break;
                }

                return result;
            }
            catch (Exception e)
            {
                _logger.Warn(e, @"Ошибка при определении версии операционной системы");
                return @"Не определено";
            }
        }

        /// <summary>
        /// Uses the file version of the executing assembly, not its assembly version. Version's
        /// constructor throws if FileVersion is null or not in dotted numeric form.
        /// </summary>
        public static Version GetSoftwareVersion()
        {
            return new Version(
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Returns null both when the updater file is absent and when reading its version fails, so
        /// callers can't tell these cases apart.
        /// </summary>
        public static Version GetUpdaterSoftwareVersion()
        {
            try
            {
                var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                var updaterPath = Path.Combine(assemblyPath, Consts.UPDATER_RELATIVE_PATH);

                if (File.Exists(updaterPath))
                {
                    return new Version(FileVersionInfo.GetVersionInfo(updaterPath).FileVersion);
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Ошибка при определении версии Updater");
            }

            return null;
        }

        /// <summary>
        /// A null device, or one not in progress, counts as free at once. Otherwise it polls
        /// InProgress every 50 ms, logging each poll, and returns false once BANK_RESPONSE_TIMEOUT
        /// elapses while the device is still busy.
        /// </summary>
        public static bool WaitBankProcessingProcess(IBankProcessing device)
        {
            _logger.Debug($@"Проверка свободно ли {device?.Name}: Выполняются ли сейчас операции по оплате: {device?.InProgress.ToString()}");

            if (device == null || device.InProgress == false)
            {
                return true;
            }

            var stopwatch = new Stopwatch();

            stopwatch.Start();

            while (device.InProgress)
            {
                _logger.Info($"Операции в работе, ожидаем освобождения устройства оплаты.");
                Thread.Sleep(50);

                if (stopwatch.ElapsedMilliseconds >= BANK_RESPONSE_TIMEOUT)
                {
                    _logger.Warn("Банковский эквайринг долгое время не освобождается, таймаут операции.");
                    return false;
                }
            }

            _logger.Info($"Устройство оплаты свободно, операцию выполняем.");

            return true;
        }

        /// <summary>
        /// Deletes each file on its own: a failure is logged and the loop goes on, so one locked
        /// file doesn't stop the rest. FileInfo.Delete does not throw for a file that no longer
        /// exists, so such entries are logged as deleted.
        /// </summary>
        public static void DeleteFiles(this List<FileInfo> files)
        {
            if (files == null || files.Any() == false)
            {
                return;
            }

            foreach (var file in files)
            {
                try
                {
                    file.Delete();
                    _logger.Debug($"Файл {file.FullName} успешно удален.");
                }
                catch (Exception e)
                {
                    _logger.Warn(e, $"Ошибка при удалении файла: {file.FullName}");
                }
            }
        }

        /// <summary>
        /// Repeats the digit string length times and picks one random character from each copy. For
        /// example, length 4 gives four independent digits such as "0371", and leading zeros are
        /// kept. Length 0 gives an empty string, and a negative length makes Enumerable.Repeat
        /// throw.
        /// </summary>
        public static string RandomNumericString(int length)
        {
            return new string(Enumerable.Repeat("0123456789", length)
              .Select(s => s[_random.Next(s.Length)])
              .ToArray());
        }

        /// <summary>
        /// Retries the write every 64 ms until timeout milliseconds have passed, on the assumption
        /// that another process holds the file. Every exception is retried, so a bad path also just
        /// runs out the clock. With the default 1000 ms this means roughly 15 attempts; a timeout
        /// of 0 or less returns false without trying.
        /// </summary>
        public static bool WriteAllTextWithUnlockWait(string filePath, string text, int timeout = 1000)
        {
            var stopWatch = new Stopwatch();

            stopWatch.Start();

            while (stopWatch.ElapsedMilliseconds < timeout)
            {
                try
                {
                    File.WriteAllText(filePath, text);
                    return true;
                }
                catch (Exception)
                {
                    Thread.Sleep(64);
                }
            }

            return false;
        }

        /// <summary>
        /// Opens the file with FileShare.None so no other process can write while it is read. Only
        /// IOException is retried, so a missing file (FileNotFoundException derives from it) keeps
        /// retrying until the timeout and then returns null. UnauthorizedAccessException is not
        /// caught and reaches the caller.
        /// </summary>
        public static string ReadFileWithUnlockWait(string filePath, int timeout = 1000)
        {
            var stopWatch = new Stopwatch();

            stopWatch.Start();

            while (stopWatch.ElapsedMilliseconds < timeout)
            {
                try
                {
                    FileInfo jsonFile = new FileInfo(filePath);

                    FileStream fs = jsonFile.Open(FileMode.Open, FileAccess.Read, FileShare.None);

                    using (StreamReader sr = new StreamReader(fs))
                    {
                        return sr.ReadToEnd();
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(64);
                }
            }


            return null;
        }

        /// <summary>
        /// Returns true with an error text only when the register clock differs from the PC clock
        /// by more than BlockAfter seconds. A null info object, a BlockAfter of null or zero or
        /// less, or an unreadable register time all yield false with an empty error.
        /// </summary>
        public static bool HasDatetimeDifference(Func<DateTime?> getKKTdateTimeFunc, SetDateTimeDelegate setDateTimeFunc, CheckTimeDifferenceInfo checkTimeDifferenceInfo, out string error, Func<DateTime?> getLastFdDateTime = null, bool autoSetDateTime = false)
        {
            error = String.Empty;

            if (checkTimeDifferenceInfo == null)
            {
                return false;
            }

            // Any auto-correction runs before the difference is measured for blocking, so a
            // successful correction is reflected in the check below. WriteDateToKkt's result is
            // ignored here.
            if (autoSetDateTime)
            {
                WriteDateToKkt(getKKTdateTimeFunc, setDateTimeFunc, getLastFdDateTime, checkTimeDifferenceInfo);
            }

            if (checkTimeDifferenceInfo.BlockAfter == null || checkTimeDifferenceInfo.BlockAfter.Value <= 0)
            {
                return false;
            }

            // The clock is read again here rather than reusing a value, because the auto-set above
            // may have just changed it.
            var kktTime = GetDifferenceInSec(getKKTdateTimeFunc);

            if (kktTime == null)
            {
                return false;
            }

            var blockAfter = checkTimeDifferenceInfo.BlockAfter;

            // The test is strictly greater than: with BlockAfter 3600, a difference of 3600 s
            // passes and one of 3601 s blocks, with the limit shown as "1 часов".
            if (kktTime > blockAfter)
            {
                error =
                    $"Разница во времени между ККТ и ПК слишком большая. " +
                    $"Максимально допустимая разница: {RemainingTimeToString(blockAfter.Value)}.";

                return true;
            }

            return false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sets the register clock to the PC's current time only when several conditions hold. The
        /// window must be valid (AutosetTo strictly above AutosetFrom), and the measured difference
        /// must lie inside it, bounds included. A last fiscal document date must exist and must not
        /// be later than the PC's current time. The setter's error text is discarded; only its
        /// boolean result is returned.
        /// </summary>
        private static bool WriteDateToKkt(
            Func<DateTime?> getKKTDateTimeFunc,
            SetDateTimeDelegate setDateTimeFunc,
            Func<DateTime?> getLastFdDateTim,
            CheckTimeDifferenceInfo checkTimeDifferenceInfo)
        {
            if (checkTimeDifferenceInfo == null)
            {
                return false;
            }

            if (checkTimeDifferenceInfo.AutosetFrom == null
                || checkTimeDifferenceInfo.AutosetTo == null
                || checkTimeDifferenceInfo.AutosetTo.Value
                <= checkTimeDifferenceInfo.AutosetFrom.Value)
            {
                return false;
            }

            var kktTime = GetDifferenceInSec(getKKTDateTimeFunc);

            if (kktTime == null)
            {
                return false;
            }

            // This TimeSpan holds the size of the difference, not a register date, and is used
            // only in the log message below.
            var kktDateTime = TimeSpan.FromSeconds(kktTime.Value);

            if (kktTime.Value < checkTimeDifferenceInfo.AutosetFrom.Value
                || kktTime.Value > checkTimeDifferenceInfo.AutosetTo.Value)
            {
                return false;
            }

            // A null getter is treated the same as a getter that finds no document, and both leave
            // the clock untouched.
            var lastFdDateTime = getLastFdDateTim?.Invoke();

            if (lastFdDateTime == null)
            {
                _logger.Info("Установка даты в ККТ не выполнена во время регистрации, так как не было найдено записи в ФН.");
                return false;
            }

            if (lastFdDateTime.Value > DateTime.Now)
            {
                _logger.Info($"Последняя запись в ФН {lastFdDateTime.Value}, текущая DateTime.Now: {DateTime.Now}.");
                return false;
            }

            _logger.Info($"Установка времени в ККТ. Разница во времени между архивами: {kktDateTime}.");

            return setDateTimeFunc(DateTime.Now, out _);
        }

        /// <summary>
        /// Compares the register time with DateTime.Now through their tick counts and returns the
        /// absolute difference truncated to whole seconds. For example, register 12:00:00 and PC
        /// 12:00:07.9 give 7. Returns null and logs a warning when the register time can't be read.
        /// </summary>
        private static int? GetDifferenceInSec(Func<DateTime?> getKKTDateTimeFunc)
        {
            var kktDateTime = getKKTDateTimeFunc();

            var pkDateTime = DateTime.Now;

            if (kktDateTime == null)
            {
                _logger.Warn("Не удалось получить дату и время ККТ.");
                return null;
            }

            var kktDateContainer = new TimeSpan(kktDateTime.Value.Ticks);
            var pkDateTimeContainer = new TimeSpan(pkDateTime.Ticks);

            var timeDifference = Math.Abs(
                kktDateContainer.TotalSeconds - pkDateTimeContainer.TotalSeconds);

            return (int)timeDifference;
        }


        /// <summary>
        /// Builds a Russian duration text from the nonzero day, hour, minute and second parts and
        /// trims the trailing space. For example, 90061 gives "1 дней 1 часов 1 минут 1 секунд",
        /// 3600 gives "1 часов", and 0 gives an empty string.
        /// </summary>
        private static string RemainingTimeToString(int seconds)
        {
            var timeSpan = TimeSpan.FromSeconds(seconds);

            var daysString = timeSpan.Days == 0 ? "" : $"{timeSpan.Days} дней ";
            var hoursString = timeSpan.Hours == 0 ? "" : $"{timeSpan.Hours} часов ";
            var minutesString = timeSpan.Minutes == 0 ? "" : $"{timeSpan.Minutes} минут ";
            var secondsString = timeSpan.Seconds == 0 ? "" : $"{timeSpan.Seconds} секунд";

            var result = $"{daysString}{hoursString}{minutesString}{secondsString}";
            result = result.TrimEnd(' ');

            return result;
        }

        /// <summary>
        /// Lets callers pass either a JSON token or an already typed object. A JToken is
        /// deserialized to T, an object that already is a T is returned as is, and anything else,
        /// including null, gives default(T). Deserialization failures are logged with the object's
        /// JSON and also give default(T).
        /// </summary>
        public static T ConvertJObject<T>(this object obj)
        {
            try
            {
                if (obj is JToken jObject)
                {
                    return jObject.ToObject<T>();
                }

                if (obj is T result)
                {
                    return result;
                }

                return default(T);
            }
            catch (Exception e)
            {
                _logger.Warn(e, $"Ошибка при конвертации {(obj != null ? obj.ToJson() : null)} в {typeof(T).Name} ({typeof(T)})");
            }

            return default(T);
        }

        /// <summary>
        /// Reads one document per command id through the supplied delegate and keeps only non-null
        /// results. An exception ends the loop and returns the documents read so far. The finally
        /// block saves the receipts cache to file on both paths, so anything the delegate added to
        /// the cache is persisted even after a failure.
        /// </summary>
        public static List<SaleResult> ReadDocumentsFromFN(List<Guid> commandIDs, FnReceiptsCache receiptCache, Func<Guid, SaleResult> readDocumentFromFNFunc)
        {
            _logger.Debug("Начинаем получать данные по чекам из ФН: " + commandIDs.ToJson());

            var saleResults = new List<SaleResult>();

            try
            {
                var stopWatch = new Stopwatch();

                stopWatch.Start();

                foreach (var commandId in commandIDs)
                {
                    var saleResult = readDocumentFromFNFunc.Invoke(commandId);

                    if (saleResult != null)
                    {
                        saleResults.Add(saleResult);
                    }
                }

                _logger.Debug($"Время считывания данных с ФН ({stopWatch.ElapsedMilliseconds})");
                stopWatch.Stop();
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Ошибка во время получения данных по документам из ФН.");
                return saleResults;
            }
            finally
            {
                receiptCache.SaveFnDocsToFile();
            }

            return saleResults;
        }

        /// <summary>
        /// Standard EAN-13 check-digit test. The first 12 digits are weighted 1,3,1,3…, and the
        /// check digit is (10 − sum mod 10) mod 10. For example, "4006381333931" sums to 89, giving
        /// 10 − 9 = 1, which matches the last digit. Callers must pass 13 digits only, because
        /// int.Parse throws on any other character.
        /// </summary>
        public static bool IsValidEan13(string eanBarcode)
        {
            if (eanBarcode.Length != 13)
            {
                return false;
            }

            var ww = eanBarcode.Select(x => x.ToString()).Select(int.Parse).ToArray();
            // The index i comes from the Take(12) sequence, so ww[i] is the same element as e, and
            // even positions get weight 1 while odd ones get weight 3.
            var bruh = ww.Take(12).Select((e, i) => ww[i] * (i % 2 == 0 ? 1 : 3)).Sum() % 10;
            bruh = bruh == 0 ? 0 : 10 - bruh;

            return ww.Last() == bruh;
        }

        /// <summary>
        /// Reads a value as a string from the chosen hive and view, opening the subkey read-only.
        /// Values that are not strings, such as DWORDs, fail the cast and are reported as not
        /// found. A missing key or value returns false and is logged at Warn or Info depending on
        /// logWarnIfNotFound. On an exception, value is null and the method either rethrows or
        /// returns false depending on throwException.
        /// </summary>
        public static bool TryGetRegistryValue(string registryKeyName, string valueName, out string value, RegistryHive registryHive = RegistryHive.LocalMachine,
            RegistryView registryView = RegistryView.Default, bool logWarnIfNotFound = false, bool throwException = false)
        {
            try
            {
                // Assigned inside the try so that every early return leaves value as null.
                value = null;

                using (var baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
                {
                    using (var registryKey = baseKey.OpenSubKey(registryKeyName, false))
                    {
                        if (registryKey == null)
                        {
                            _logger.Log(logWarnIfNotFound ? LogLevel.Warn : LogLevel.Info, "Ключ " + registryKeyName + " не найден.");
                            return false;
                        }

                        var keyValue = registryKey.GetValue(valueName) as string;

                        if (keyValue == null)
                        {
                            _logger.Log(logWarnIfNotFound ? LogLevel.Warn : LogLevel.Info, "[Значение - " + registryKeyName + "] не найден, это видимо первый запуск приложения...");
                            return false;
                        }

                        value = keyValue;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.Warn(e, "При поиске значения реестра [" + registryKeyName + "] произошла ошибка.");
                value = null;

                if (throwException)
                {
                    throw;
                }

                return false;
            }
        }

        /// <summary>
        /// Compares the registration form with what the device reported, after stripping trailing
        /// NUL characters from the reported strings. registrationInfo and its Device must be
        /// non-null, because they are dereferenced without checks. Every type must match the FN and
        /// serial numbers; any type other than Registration must also match the registration
        /// number. The nested checks only pick the message, so that it lists every field that
        /// differs together.
        /// </summary>
        public static bool CheckRegistrationInfo(FiscalizationForm registrationInfo, BaseFiscalRegisterResult fiscalRegisterResult, out string error)
        {
            _logger.Debug($@"Сравнение данных регистрации {registrationInfo?.ToJson()} и результата регистрации {fiscalRegisterResult?.ToJson()}");

            error = string.Empty;

            if (fiscalRegisterResult == null)
            {
                error = "Команда регистрации не содержит данных.";
                return false;
            }

            // For types other than Registration, the checks run from the most mismatched fields to
            // the fewest. All three fields differ, then registration and FN numbers, then
            // registration and serial numbers, then the registration number alone. The first case
            // that applies sets the error.
            if (registrationInfo.Type != RegistrationType.Registration)
            {
                if (registrationInfo.Device.FnNumber != fiscalRegisterResult.FnNumber?.TrimEnd('\0'))
                {
                    if (registrationInfo.Device.SerialNumber != fiscalRegisterResult.SerialNumber?.TrimEnd('\0'))
                    {
                        if (registrationInfo.Device.RegistrationNumber != fiscalRegisterResult.RegNumber?.TrimEnd('\0'))
                        {
                            error = "Номер ФН в данных регистрации " + registrationInfo.Device.FnNumber +
                                    " отличается от Номера ФН в настройках коннектора. " + fiscalRegisterResult.FnNumber +
                                    "\r\nСерийный номер ККТ в данных регистрации " + registrationInfo.Device.SerialNumber +
                                    " отличается от Серийного номера ККТ в настройках коннектора. " + fiscalRegisterResult.SerialNumber +
                                    "\r\nРег. номер ККТ в данных регистрации " + registrationInfo.Device.RegistrationNumber +
                                    " отличается от Рег. номера ККТ в настройках коннектора. " + fiscalRegisterResult.RegNumber +
                                    " .";

                            return false;
                        }
                    }
                }

                if (registrationInfo.Device.RegistrationNumber != fiscalRegisterResult?.RegNumber?.TrimEnd('\0'))
                {
                    if (registrationInfo.Device.FnNumber != fiscalRegisterResult?.FnNumber?.TrimEnd('\0'))
                    {
                        error = "Номер ФН в данных регистрации " + registrationInfo.Device.FnNumber +
                                " отличается от Номера ФН в настройках коннектора. " + fiscalRegisterResult.FnNumber +
                                "\r\nРег. номер ККТ в данных регистрации " + registrationInfo.Device.RegistrationNumber +
                                " отличается от Рег. номера ККТ в настройках коннектора. " + fiscalRegisterResult.RegNumber +
                                " .";

                        return false;
                    }
                }

                if (registrationInfo.Device.RegistrationNumber != fiscalRegisterResult.RegNumber?.TrimEnd('\0'))
                {
                    if (registrationInfo.Device.SerialNumber != fiscalRegisterResult.SerialNumber?.TrimEnd('\0'))
                    {
                        error = "Серийный номер ККТ в данных регистрации " + registrationInfo.Device.SerialNumber +
                                " отличается от Серийного номера ККТ в настройках коннектора. " + fiscalRegisterResult.SerialNumber +
                                "\r\nРег. номер ККТ в данных регистрации " + registrationInfo.Device.RegistrationNumber +
                                " отличается от Рег. номера ККТ в настройках коннектора. " + fiscalRegisterResult.RegNumber +
                                " .";

                        return false;
                    }
                }

                if (registrationInfo.Device.RegistrationNumber != fiscalRegisterResult.RegNumber?.TrimEnd('\0'))
                {
                    error = "Рег. номер ККТ в данных регистрации " + registrationInfo.Device.RegistrationNumber +
                            " отличается от Рег. номера ККТ в настройках коннектора. " + fiscalRegisterResult.RegNumber +
                            " .";
                    return false;
                }
            }

            // Reached by every type, and for non-Registration types only once the registration
            // number matches. It checks FN and serial together first, then each alone. For
            // example, a Registration form whose FN matches but whose serial differs gets the
            // serial-only message.
            if (registrationInfo.Device.FnNumber != fiscalRegisterResult.FnNumber?.TrimEnd('\0'))
            {
                if (registrationInfo.Device.SerialNumber != fiscalRegisterResult.SerialNumber?.TrimEnd('\0'))
                {
                    error = "Номер ФН в данных регистрации " + registrationInfo.Device.FnNumber +
                            " отличается от Номера ФН в настройках коннектора. " + fiscalRegisterResult.FnNumber +
                            "\r\nСерийный номер ККТ в данных регистрации " + registrationInfo.Device.SerialNumber +
                            " отличается от Серийного номера ККТ в настройках коннектора. " + fiscalRegisterResult.SerialNumber +
                            " .";

                    return false;
                }
            }

            if (registrationInfo.Device.FnNumber != fiscalRegisterResult.FnNumber?.TrimEnd('\0'))
            {
                error = "Номер ФН в данных регистрации " + registrationInfo.Device.FnNumber +
                        " отличается от Номера ФН в настройках коннектора. " + fiscalRegisterResult.FnNumber +
                        " .";
                return false;

            }

            if (registrationInfo.Device.SerialNumber != fiscalRegisterResult.SerialNumber?.TrimEnd('\0'))
            {
                error = "Серийный номер ККТ в данных регистрации " + registrationInfo.Device.SerialNumber +
                        " отличается от Серийного номера ККТ в настройках коннектора. " + fiscalRegisterResult.SerialNumber +
                        " .";

                return false;
            }

            return true;
        }

        /// <summary>
        /// Конвертация команд из Json.
        /// Почему не через Parse? Чтобы и неизвестные команды прочитать и запустить;
        /// </summary>
        /// <param name="json">Json из ответа сервера.</param>
        public static List<RemoteCommand> GetRemoteCommandsFromJson(string json)
        {
            // Elements are read one at a time, and each is first read only as the base
            // RemoteCommand to learn its type. A command whose shape no derived class fits is
            // still returned, and its id can be answered. Elements that can be read neither as a
            // command nor as a Guid id are dropped without a log entry.
            var result = new List<RemoteCommand>();

            if (String.IsNullOrEmpty(json) == false)
            {
                try
                {
                    // The body must be a JSON object whose "result" holds an array. A top-level
                    // array, a non-array "result" (the cast throws) or invalid JSON is logged by
                    // the outer catch and yields an empty list.
                    var bodyJObject = JObject.Parse(json);

                    JArray commandsArray = (JArray)bodyJObject["result"];

                    if (commandsArray != null)
                    {
                        foreach (var cmd in commandsArray)
                        {
                            try
                            {
                                var jObjectDataCommand = cmd["id"];
                                RemoteCommand basicCommand = TryCatchToObject<RemoteCommand>(cmd);
                                Guid? id = TryCatchToObject<Guid?>(jObjectDataCommand);

                                // When the base read fails but the id can be read, an Unknown
                                // placeholder with Success false stands in for the command.
                                if (basicCommand == null)
                                {
                                    if (id != null)
                                    {
                                        result.Add(new RemoteCommand { Id = id.Value, CommandType = eCommandType.Unknown, Success = false });
                                    }
                                }
                                else
                                {
                                    // For command types listed here, the raw JSON is deserialized
                                    // again into the matching derived class so the type-specific
                                    // fields are filled. Types not listed, and those in the first
                                    // group, keep the base object.
                                    switch (basicCommand.CommandType)
                                    {
                                        case eCommandType.LogOut:
                                        case eCommandType.UpdateTerminal:
                                        case eCommandType.PrintDocumentsForPeriod:

                                            result.Add(basicCommand);
                                            break;

                                        case eCommandType.SetDateTime:
                                            var dateTimeCommand =
                                                cmd.ToString().JsonToObject<SetDateTimeCommandResponse>();
                                            result.Add(dateTimeCommand);
                                            break;

                                        case eCommandType.OpenShift:
                                        case eCommandType.CloseShift:

                                            var openCloseShiftCommand =
                                                cmd.ToString().JsonToObject<OpenCloseShiftCommandResponse>();
                                            result.Add(openCloseShiftCommand);
                                            break;

                                        case eCommandType.RegisterSale:

                                            var frSale =
                                                cmd.ToString().JsonToObject<RegisterCheckInfo>();
                                            result.Add(frSale);
                                            break;

                                        case eCommandType.CashIn:
                                        case eCommandType.CashOut:

                                            var cashInOutCommand =
                                                cmd.ToString().JsonToObject<CashInOutComeCommandResponse>();
                                            result.Add(cashInOutCommand);
                                            break;

                                        case eCommandType.PrintCheck:

                                            var printCheckCommand = cmd.ToString()
                                                .JsonToObject<PrintDocumentByNumberCommandResponse>();
                                            result.Add(printCheckCommand);
                                            break;

                                        case eCommandType.PrintNonFiscal:

                                            var printNonFiscal = cmd.ToString()
                                                .JsonToObject<PrintNonFiscalCommandResponse>();
                                            result.Add(printNonFiscal);
                                            break;

                                        case eCommandType.PrintSlip:

                                            var printSlip = cmd.ToString()
                                                .JsonToObject<PrintSlipCommandResponse>();
                                            result.Add(printSlip);
                                            break;

                                        case eCommandType.CardPay:

                                            var cardPayComand = cmd.ToString().JsonToObject<CardPayCommand>();
                                            result.Add(cardPayComand);
                                            break;

                                        case eCommandType.ZReport:

                                            var acquiringZReport = cmd.ToString().JsonToObject<AcquiringReportResponse>();
                                            result.Add(acquiringZReport);
                                            break;

                                        case eCommandType.AcquiringReportState:

                                            var currentStateReport = cmd.ToString().JsonToObject<CurrentStateReportResponse>();
                                            result.Add(currentStateReport);
                                            break;

                                        case eCommandType.CancelCardPay:
                                        case eCommandType.RefundCardPay:

                                            var cancelCardPay = cmd.ToString().JsonToObject<CancelCardPayCommand>();
                                            result.Add(cancelCardPay);
                                            break;

                                        default:
                                            result.Add(basicCommand);
                                            break;
                                    }

                                    // Команда, поля которой не разобрать, остаётся по своему id
                                    result[result.Count - 1] = result[result.Count - 1] ?? new RemoteCommand { Id = basicCommand.Id, CommandType = eCommandType.Unknown, Success = false };
                                }
                            }
                            catch (Exception e)
                            {
                                // Reached when a derived deserialization throws; the element is
                                // skipped and the loop moves on to the next command.
                                _logger.Warn(e, $@"Не удалось конвертировать команду {cmd}");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, @"Ошибка при конвертации команд из Json " + json);
                }
            }

            return result;
        }

        /// <summary>
        /// Swallows every exception, so a failed conversion is indistinguishable from a value that
        /// really is default(T), which is null for classes and for Guid?.
        /// </summary>
        private static T TryCatchToObject<T>(JToken jTokenData)
        {
            try
            {
                return jTokenData.ToObject<T>();
            }
            catch
            {
                // ignored
            }

            return default(T);
        }

        /// <summary>
        /// Wraps Marshal.FreeHGlobal so that an exception is logged and turned into false instead
        /// of reaching the caller.
        /// </summary>
        public static bool FreeHGlobalSafety(IntPtr intPtr)
        {
            try
            {
                Marshal.FreeHGlobal(intPtr);
                return true;
            }
            catch (Exception e)
            {
                _logger.Warn(e, $@"Ошибка при попытке освобождения указателя {intPtr}");
                return false;
            }
        }

        /// <summary>
        /// Maps a raw error to a user-facing hint, and the first matching rule wins. The first six
        /// rules are substring tests on the upper-cased error, and the last four require the whole
        /// text to equal the title, ignoring case. Null or empty input, or an error that matches no
        /// rule, is returned unchanged.
        /// </summary>
        public static string GetErrorTips(string error)
        {
            if (String.IsNullOrEmpty(error))
            {
                return error;
            }

            // These two titles are not upper-cased before the test, so they match only if the
            // constants themselves are already in upper case.
            if (error.ToUpper().Contains(Tips.ERROR_FORMAT_STYLE_TITLE))
            {
                return Tips.ERROR_FORMAT_STYLE_MESSAGE;
            }

            if (error.ToUpper().Contains(Tips.TIME_SYNCHRONIZATION_ERROR_TITLE))
            {
                return Tips.TIME_SYNCHRONIZATION_MESSAGE;
            }

            if (error.ToUpper().Contains(eBankProcessingErrors.eMirAcceptor.errDialogConnect.ToUpper()))
            {
                return Tips.INTERNET_CONNECTION_MESSAGE;
            }

            // The hint text itself serves as the search key, so an error containing it is answered
            // with that same text.
            if (error.ToUpper().Contains(Tips.DIGIT_ONLY_MESSAGE.ToUpper()))
            {
                return Tips.DIGIT_ONLY_MESSAGE;
            }

            if (error.ToUpper().Contains(Tips.ERROR_REGISTER_IS_PROHIBITED_TITLE.ToUpper()))
            {
                return Tips.ERROR_REGISTER_IS_PROHIBITED_MESSAGE;
            }

            if (error.ToUpper().Contains(Tips.ERROR_REGISTER_TAX_TITLE.ToUpper()))
            {
                return Tips.ERROR_REGISTER_TAX_MESSAGE;
            }

            if (error.ToUpper() == Tips.ERROR_REGISTER_CASHIER_INN_TITLE.ToUpper())
            {
                return Tips.ERROR_REGISTER_CASHIER_INN_MESSAGE;
            }

            if (error.ToUpper() == Tips.ERROR_REGISTER_CASHIER_NAME_TITLE.ToUpper())
            {
                return Tips.ERROR_REGISTER_CASHIER_NAME_MESSAGE;
            }

            if (error.ToUpper() == Tips.ERROR_REGISTER_AUTO_MODE_TITLE.ToUpper())
            {
                return Tips.ERROR_REGISTER_AUTO_MODE_MESSAGE;
            }

            if (error.ToUpper() == Tips.ERROR_REGISTER_OFFLINE_MODE_TITLE.ToUpper())
            {
                return Tips.ERROR_REGISTER_OFFLINE_MODE_MESSAGE;
            }

            return error;
        }

        #endregion
    }
}
