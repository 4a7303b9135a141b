/*
 * Command-line entry point that parses the arguments into a command and its parameters, runs the
 * matching PBF_BankProcessing method and returns a process exit code. Argument errors end the run
 * with InvalidArgumentNumbers or InvalidArgument before any device work. Once the arguments parse,
 * Main returns 0, and the outcome of the operation is recorded only in the JSON result file.
 */
using NLog;
using Melmebex.Core.Enums.Devices.BankProcessing;
using System;

namespace Melmebex.BankProcessing.PBFUtility
{
    internal class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static int Main(string[] args)
        {
            logger.Debug($"Startup with args: {string.Join(" ", args)}");

            var code = TryGetArguments(args, out var commandType, out var terminalId, out var sum,
                out var authCode, out var rrn, out int originalOperationSum, out int receiptNumber);
            if (code != eAppExitCodes.Success)
            {
                return (int)code;
            }

            var pbfOP = new PBF_BankProcessing();
            logger.Debug($"Command '{commandType}' started...");
            // Ping is called without the parsed terminal id, the report commands pass it on, and
            // the remaining commands pass all their parsed values.
            switch (commandType)
            {
                case eCommandType.Ping:
                    pbfOP.Ping();
                    break;
                case eCommandType.Reconciliation:
                    pbfOP.AcquiringReport(terminalId);
                    break;
                case eCommandType.ShortReport:
                    pbfOP.AcquiringReport(terminalId, eAcquiringReportType.ShortReport);
                    break;
                case eCommandType.FullReport:
                    pbfOP.AcquiringReport(terminalId, eAcquiringReportType.FullReport);
                    break;
                case eCommandType.Pay:
                    pbfOP.Sale(terminalId, sum);
                    break;
                case eCommandType.Refunds:
                    pbfOP.Refund(terminalId, sum, rrn, authCode, receiptNumber);
                    break;
                case eCommandType.Cancel:
                    pbfOP.Cancel(terminalId, sum, rrn, authCode, receiptNumber, originalOperationSum);
                    break;
            }
            logger.Debug($"Command '{commandType}' finished");
            return 0;
        }

        /// <summary>
        /// args[0] is the command number. Reports take an optional terminal id in args[1]. Pay
        /// takes the sum, then an optional terminal id. Refund takes the sum, authCode, rrn, an
        /// optional receipt number and then the terminal id. Cancel may insert an original sum
        /// before the terminal id. All outputs are preset to empty or zero so every return path
        /// leaves them assigned.
        /// </summary>
        private static eAppExitCodes TryGetArguments(string[] args, out eCommandType commandType,
                out string terminalId, out int sum, out string authCode, out string rrn,
                out int originalOperationSum, out int receiptNumber)
        {
            commandType = eCommandType.Unknown;
            terminalId = String.Empty;
            sum = 0;
            authCode = String.Empty;
            rrn = String.Empty;
            originalOperationSum = 0;
            receiptNumber = 0;

            if (args.Length < 1)
            {
                logger.Fatal("Must have at least 1 argument");
                return eAppExitCodes.InvalidArgumentNumbers;
            }

            // Rejects non-numbers, numbers outside eCommandType, and Unknown (0), which is a
            // defined value but fails the <= 0 test.
            if (!int.TryParse(args[0], out var intCommandType) || !Enum.IsDefined(typeof(eCommandType), intCommandType) || intCommandType <= 0)
            {
                logger.Fatal($"Failed whilt convert '{args[0]}' to POS operation");
                return eAppExitCodes.InvalidArgument;
            }
            commandType = (eCommandType)intCommandType;

            terminalId = args.Length > 1 ? args[1] : String.Empty;

            if (commandType == eCommandType.Ping)
            {
                return eAppExitCodes.Success;
            }

            if(commandType == eCommandType.Reconciliation ||
                commandType == eCommandType.ShortReport ||
                commandType == eCommandType.FullReport)
            {
                terminalId = args.Length > 1 ? args[1] : String.Empty;
                return eAppExitCodes.Success;
            }

            // Pay needs at least the sum; Cancel and Refund need the sum, authCode and rrn.
            if ((commandType == eCommandType.Pay && args.Length < 2)
                || ((commandType == eCommandType.Cancel || commandType == eCommandType.Refunds) && args.Length < 4))
            {
                logger.Fatal($"Command '{commandType}' have at least {(commandType == eCommandType.Pay ? "2" : "4")} arguments");
                return eAppExitCodes.InvalidArgumentNumbers;
            }

            if (!int.TryParse(args[1], out sum))
            {
                logger.Fatal($"Failed while convert '{args[1]}' to int sum");
                return eAppExitCodes.InvalidArgument;
            }

            if (commandType == eCommandType.Pay)
            {
                terminalId = args.Length > 2 ? args[2] : String.Empty;
                return eAppExitCodes.Success;
            }

            authCode = args[2];
            rrn = args[3];

            // A non-numeric receipt number only logs a warning. TryParse has already reset
            // receiptNumber to 0, and that 0 is still sent.
            if(args.Length > 4 && !int.TryParse(args[4], out receiptNumber))
            {
                logger.Warn($"Failed while convert '{args[4]}' to receipt number!");
            }

            // For Cancel, args[5] is read as the original sum only if it parses; otherwise it is
            // taken as the terminal id. For example, "4 500 A R 7 1000 T1" gives original sum 1000
            // and terminal T1, while "4 500 A R 7 T1" gives terminal T1.
            if (commandType == eCommandType.Cancel && args.Length > 5 && int.TryParse(args[5], out var tmpOriginalOperationSum))
            {
                originalOperationSum = tmpOriginalOperationSum;
                terminalId = args.Length > 6 ? args[6] : String.Empty;
            }
            else
            {
                terminalId = args.Length > 5 ? args[5] : String.Empty;
            }

            return eAppExitCodes.Success;
        }
    }

    /// <summary>
    /// Codes Main returns when argument parsing fails; Success is 0.
    /// </summary>
    internal enum eAppExitCodes
    {
        Success = 0,
        InvalidArgumentNumbers = 1,
        InvalidArgument = 2,
        CommandFailed = 3
    }
}
