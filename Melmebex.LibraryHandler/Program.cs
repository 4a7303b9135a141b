/*
 * Console entry point that starts the command web server and ties its lifetime to the parent
 * process. The first argument, if any, is the device name passed to the server. Main then blocks
 * in StartWebServer, and the process ends through Environment.Exit when the parent process exits.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Management;
using Melmebex.LibraryHandlerService;
using NLog;

internal class Program
{
    private static Logger _logger;
    private static readonly string AssemblyName = "Melmebex.LibraryHandler";
    private static LibraryHandlerWebServer _libraryHandlerWebServer;
    private static Process _thisProcess;

    static void Main(string[] args)
    {
        try
        {
            LogFactory logFactory = LogManager.LoadConfiguration(Melmebex.Core.Helpers.Extensions.GetFullPath("NLog.config"));
            _logger = LogManager.GetCurrentClassLogger();

            _logger.Info($"Запуск приложения{(args.Length > 0 ? ". Вх. параметры: " + string.Join(" ", args) : string.Empty)}");

            var deviceName = args.FirstOrDefault();

            // Returns the parent process, or null if it cannot be found. In that case nothing ends
            // the service when the launcher quits.
            _thisProcess = RunningInstance();

            _logger.Log(_thisProcess == null ? LogLevel.Warn : LogLevel.Debug, $"Процесс службы{(_thisProcess == null ? " не" : string.Empty)} найден");
            if (_thisProcess != null)
            {
                _thisProcess.EnableRaisingEvents = true;
                // EnableRaisingEvents must be set before Exited will fire.
                _thisProcess.Exited += ThisProcess_Exited;
            }

            // With no argument, the server runs without a fiscal register.
            _libraryHandlerWebServer = string.IsNullOrEmpty(deviceName) ? new LibraryHandlerWebServer() : new LibraryHandlerWebServer(deviceName);

            _libraryHandlerWebServer.StartWebServer();
        }
        catch (Exception e)
        {
            _logger.Fatal(e, "Возникло исключение во время действия основной программы");
        }

    }

    private static void ThisProcess_Exited(object sender, EventArgs e)
    {
        try
        {
            _logger.Info($"Cервис завершил работу. Код выхода {_thisProcess?.ExitCode}");
            _thisProcess?.Dispose();
            // Exiting the whole process also ends the blocked Main thread.
            Environment.Exit(0);
        }
        catch (Exception exception)
        {
            _logger.Warn(exception, "Возникло исключение при обработке события ThisProcess_Exited службы");
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// On Linux, the parent id is the fourth field of /proc/self/stat, read after the last ')' so
    /// spaces in the command name cannot shift it. For example, "4321 (dotnet) S 1234 …" splits
    /// into "", "S", "1234", giving 1234. Elsewhere it is read through WMI.
    /// </summary>
    private static Process RunningInstance()
    {
        try
        {
            // программа, запустившая службу: служба завершается вместе с ней
            var parentId = File.Exists("/proc/self/stat")
                ? int.Parse(File.ReadAllText("/proc/self/stat").Split(')').Last().Split(' ')[2])
                : Convert.ToInt32(new ManagementObject($"win32_process.handle='{Process.GetCurrentProcess().Id}'")["ParentProcessId"]);
            return Process.GetProcessById(parentId);
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Возникло исключение во время получения процесса запущенной службы");
            return null;
        }
    }
}
