/*
 * Manages the lifetime of an external helper executable in a DLLs folder and reports its status to
 * listeners. Start either adopts an already-running process with the same name or launches a new
 * hidden one, retrying on failure. It also hooks the process exit, so an exit not caused by Stop
 * triggers a restart with the saved device as argument. Stop and Restart kill the tracked process
 * and release it through DisposeProcess. Separately, Init sets up a folder watcher whose events
 * read a JSON state file and raise ServiceStateChanged. The process field is shared by these calls
 * and the exit handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Dynamic;
using System.Threading;
using Melmebex.Core.Helpers;
using NLog;
using Melmebex.Core.Models;

namespace Melmebex.Core
{
    public class CommunicationServiceManager : Singleton<CommunicationServiceManager>, IDisposable
    {

        #region .Private constants.

        #region .Logger.

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        #endregion //Logger.

        private const string LibraryHandlerExe = "Melmebex.LibraryHandler.exe";
        private const string LibraryHandler = "Melmebex.LibraryHandler";
        private const string CommunicationServiceStateFile = "CommunicationServiceState.json";
        #endregion //Private constants.

        #region .Private variables.

        #region .Process.

        /// <summary>
        /// Both paths are resolved once when the instance is created. Start checks the executable
        /// path on every attempt, and the watcher uses only the directory of the state file path.
        /// </summary>
        private string path = Extensions.GetFullPath(@"DLLs/" + LibraryHandlerExe);
        private string psPath = Extensions.GetFullPath(@"DLLs/" + CommunicationServiceStateFile);
        #endregion //Process.

        /// <summary>
        /// Passed as the command-line argument only when Start runs with isRestart set; a fresh
        /// start passes an empty string.
        /// </summary>
        private string device;
        private Process process;
        /// <summary>
        /// Set only while Kill runs in Stop. OnProcessExited reads it to decide between releasing
        /// the process and restarting it.
        /// </summary>
        private bool isStoppedByUser;

        #region .FileWatcher.

        private FileSystemWatcher fs;
        private EventHandler<ServiceState> stateChanged;
        #endregion //FileWatcher.
        #endregion //Private variables.

        #region .Public properties.

        /// <summary>
        /// Get or sets service device.
        /// </summary>
        public string ServiceDevice
        {
            get { return device; }
            set { device = value; }
        }
        #endregion //PublicProperties.

        #region .Public events.

        #region .FileWatcher.

        /// <summary>
        /// Event that raised when service state changed.
        /// </summary>
        public event EventHandler<ServiceState> ServiceStateChanged
        {
            add 
            { 
                // Lock-free subscribe: the handler is combined with a snapshot of the field, and
                // the result is published only if the field still holds that snapshot. If another
                // thread changed the field meanwhile, CompareExchange returns the newer value and
                // the loop retries with it.
                EventHandler<ServiceState> previous;
                EventHandler<ServiceState> current = this.stateChanged;

                do 
                {
                    previous = current;
                    var desired = (EventHandler<ServiceState>)Delegate.Combine(previous, value); 
                    current = Interlocked.CompareExchange(ref this.stateChanged, desired, previous);
                }
                while (previous != current);
            }			
            remove 
            { 
                // Same compare-and-swap loop as add, using Delegate.Remove. Removing a handler
                // that was never subscribed leaves the list unchanged and exits after one pass.
                EventHandler<ServiceState> previous;
                EventHandler<ServiceState> current = this.stateChanged;

                do 
                {
                    previous = current;
                    var desired = (EventHandler<ServiceState>)Delegate.Remove(previous, value); 
                    current = Interlocked.CompareExchange(ref this.stateChanged, desired, previous);
                }
                while (previous != current);
            }
        }
        #endregion //FileWatcher.
        #endregion //Public events.

        #region .Public methods.

        #region .FileWatcher.

        /// <summary>
        /// Inits communication service manager.
        /// </summary>
        public void Init()
        {
            var psFolderPath = Path.GetDirectoryName(psPath);
            // Calling Init again replaces the earlier watcher rather than adding a second one.
            this.fs?.Dispose();

            this.fs = new FileSystemWatcher(psFolderPath);
            // The filter matches every file in the folder, so any creation or size change there
            // causes a reread of the state file, not only changes to that file.
            this.fs.Filter = "*";
            this.fs.Created += OnServiceStateFileCreated;
            this.fs.Changed += OnServiceStateFileCreated;
            this.fs.NotifyFilter = NotifyFilters.Size | NotifyFilters.CreationTime;
            this.fs.EnableRaisingEvents = true;
        }
        #endregion //FileWatcher.

        /// <summary>
        /// Starts process to exchange data with fiscal register.
        /// </summary>
        /// <returns>True if process Melmebex.LibraryHandler.exe already working or successful started with new process.</returns>
        public bool Start(bool isRestart = false, int retryCount = 5, bool throwException = false)
        {
            // With the default of 5, attempts are logged as #1 through #5, and the loop ends after
            // the fifth failure.
            var initialRetryCount = retryCount;

            while (retryCount > 0)
            {
                logger.Info(string.Format("Attempt #{0} to start process", initialRetryCount - retryCount + 1));

                try
                {
                    if (!File.Exists(path))
                    {
                        logger.Warn(@"DLLs/Melmebex.LibraryHandler.exe not found. Path: " + path);
                        return false;
                    }

                    var process = GetProcess();
                    // A process found by name that has already exited is not reused; a new one is
                    // launched instead.
                    var isExistingProcess = process != null && !process.HasExited;

                    this.process = isExistingProcess
                        ? process
                        : Process.Start(new ProcessStartInfo
                        {
                            CreateNoWindow = true,
                            FileName = path,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = false,
                            Arguments = isRestart ? device : string.Empty,
                        });

                    // Exited is raised only when EnableRaisingEvents is true, so this is set on
                    // adopted processes as well as new ones.
                    this.process.EnableRaisingEvents = true;

                    this.process.Exited += OnProcessExited;

                    return true;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Process can't start.");
                    // Each failed attempt waits one second before the next. The finally block
                    // counts the attempt, including on the early return for a missing file.
                    Thread.Sleep(1000);
                }
                finally
                {
                    retryCount--;
                }
            }

            // Reached only after every attempt threw. A missing executable returns false earlier
            // without throwing, whatever throwException is.
            if (throwException)
            {
                throw new ArgumentNullException("Процесът се занимавеш с комуникация между системата и фискалния принтер " +
                        LibraryHandler + " не е стартиран.");
            }

            return false;
        }

        /// <summary>
        /// Restarts communication process.
        /// </summary>
        public bool Restart()
        {
            logger.Info("Restarting service.");

            // The result of Stop is not checked. Start runs even if the kill failed, and it may
            // then adopt the still-running process.
            Stop();

            return Start(true, 5, false);
        }

        /// <summary>
        /// Stops process to exchange data with fiscal register.
        /// </summary>
        /// <returns>False if process can't be killed.</returns>
        public bool Stop()
        {
            logger.Info("Trying to stop service.");

            // With no tracked process, one is looked up by name so that a process started
            // elsewhere can still be killed. Finding none counts as success.
            if (process == null)
            {
                process = GetProcess();
                if (process == null)
                {
                    logger.Info("Process not found. No need to kill.");
                    return true;
                }
            }

            isStoppedByUser = true;
            try
            {
                process.Kill();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Process can't kill.");
                return false;
            }
            finally
            {
                isStoppedByUser = false;
            }

            // Reached only when Kill succeeded; a failed kill returns early and leaves the process
            // field set.
            DisposeProcess();

            logger.Info("Service has been stopped.");
            return true;
        }

        private void OnServiceStateFileCreated(object sender, FileSystemEventArgs args)
        {
            try
            {
                // Reads psPath, waiting up to 3000 for the file to be unlocked. When nothing is
                // read, handlers receive a null state.
                var json = Helpers.Helpers.ReadFileWithUnlockWait(psPath, 3000);

                ServiceState ss = null;
                if (json != null)
                    ss = json.JsonToObject<ServiceState>(true, true, true);
                var state = ss;
            
                // Handlers run on the thread that raised the watcher event. Exceptions from the
                // read or from handlers are logged and not rethrown.
                if (this.stateChanged != null)
                {
                    this.stateChanged(this, state);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error raising events.");
            }
        }

        private void OnProcessExited(object sender, EventArgs args)
        {
            try
            {
                logger.Info(string.Format(
                    "Process has been shut down. ExitCode: {0}. Stopped by user: {1}", 
                    process == null ? "Null process." : (process.HasExited ? process.ExitCode.ToString() : "Process has not exited"), 
                    isStoppedByUser));

                // An exit during Stop, or after the field was cleared, only releases resources.
                // Any other exit is treated as unexpected and restarts the process with the device
                // argument and the default five attempts.
                if (process == null || isStoppedByUser)
                {
                    DisposeProcess();
                    return;
                }

                DisposeProcess();

                Start(true);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error raising events.");
            }
        }

        private Process GetProcess()
        {
            try
            {
                // Takes the first process with the handler's name. If several are running, this
                // code does not choose which one is returned.
                return Process
                    .GetProcessesByName(LibraryHandler)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
                return null;
            }
        }

        private void DisposeProcess()
        {
            try
            {
                // Repeated calls do nothing once the field has been cleared.
                if (process == null)
                    return;

                //Remove process exited event.
                process.Exited -= OnProcessExited;
                // Clearing the field afterwards lets Start and Stop treat the process as gone.
                process.Dispose();
                process = null;
            }
            catch (Exception ex)
            {
                logger.Warn(ex);
            }
        }
        #endregion //Public methods.

        #region .IDisposable members.

        /// <summary>
        /// Performs freeing/releasing unmanaged/managed resources.
        /// </summary>
        public void Dispose()
        {
            if (fs != null)
            {
                fs.Created -= OnServiceStateFileCreated;
                fs.Renamed -= OnServiceStateFileCreated;
                fs.Dispose();
            }

            // The process is only released, not killed, so the helper can keep running after this
            // object is disposed.
            if (process == null)
                return;

            DisposeProcess();
        }
        #endregion .IDisposable members.
    }
}
