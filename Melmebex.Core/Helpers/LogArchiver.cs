/*
 * Keeps rotated log files compressed in two folders next to the running assembly: the
 * application's logs folder and the updater's logs folder. On construction it sweeps both folders
 * for existing files, then attaches file-system watchers so new or renamed files are handled as
 * they appear. Each candidate goes through CompressFile, which waits for the file to be unlocked,
 * zips it beside itself and deletes the original. Files still ending in ".log" are treated as live
 * logs and left alone. Dispose detaches the watchers, which exist only for folders that existed at
 * construction time.
 */
using Ionic.Zip;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;

namespace Melmebex.Core.Helpers
{
	public class LogArchiver : IDisposable
	{
		/// <summary>
		/// Both folders are resolved once, relative to the directory of the executing assembly
		/// rather than the current working directory.
		/// </summary>
		private string logsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Consts.LOGS_FOLDER_NAME);
		private string updaterLogsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Consts.UPDATER_FOLDER_NAME, Consts.LOGS_FOLDER_NAME);
		/// <summary>
		/// Each watcher stays null when its folder is missing, so Dispose must check for null.
		/// </summary>
		private FileSystemWatcher logsFolderWatcher;
		private FileSystemWatcher updaterLogsWatcher;
		private const string IN_USE_COOKIE = "internal-nlog";
		private static Logger log = LogManager.GetCurrentClassLogger();
		public LogArchiver()
		{
			try
			{
				log.Debug("Corriendo: Melmebex.LogArchiver");
				this.StartLogsDirectoryListener(this.updaterLogsFolder);
				this.StartLogsDirectoryListener(this.logsFolder);
				// The watchers are started only after the existing files have been swept. Any
				// exception here is logged, leaving the archiver partly or fully inactive.
				this.ListenDirectory(ref this.logsFolderWatcher, this.logsFolder);
				this.ListenDirectory(ref this.updaterLogsWatcher, this.updaterLogsFolder);
			}
			catch (Exception exception)
			{
				log.Warn(exception, "No se pudo inicializar el archivador de logs");
			}
		}
		/// <summary>
		/// The watcher is passed by ref so the caller's field receives the new instance. A missing
		/// folder returns silently and leaves the field null.
		/// </summary>
		private void ListenDirectory(ref FileSystemWatcher watcher, string directory)
		{
			if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
			{
				return;
			}
			watcher = new FileSystemWatcher(directory);
			watcher.Renamed += new RenamedEventHandler(this.OnLogRenamed);
			watcher.NotifyFilter = (NotifyFilters.FileName | NotifyFilters.LastAccess | NotifyFilters.Size);
			watcher.Filter = "*.log";
			watcher.EnableRaisingEvents = true;
			watcher.Created += new FileSystemEventHandler(this.OnLogCreated);
		}
		/// <summary>
		/// Compresses files already in the folder and all its subfolders. Enumeration matches
		/// "*.log*", then keeps only names ending in ".log" or ".archive"; of these, every ".log"
		/// is skipped. For example, "app.log" is kept, "app.1.archive" is zipped and "app.log.bak"
		/// is ignored.
		/// </summary>
		private void StartLogsDirectoryListener(string directory)
		{
		    try
			{
				if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
				{
					List<string> logsToArchive = (
                        from file in Directory.EnumerateFiles(directory, "*.log*", SearchOption.AllDirectories)
						where (new[]
						{
							".log",
                            ".archive"
						}).Any(new Func<string, bool>(file.EndsWith))
						select file).ToList<string>();
					LogArchiver.log.Debug(string.Format("Se confirmo que hay {0} archivos para comprimir", logsToArchive.Count<string>()));
					foreach (string current in logsToArchive)
					{
                        if (IsLog(current))
                            continue;

                        // Files whose path contains "sent-email" are left uncompressed.
                        if (!current.Contains("sent-email"))
                        {
                            CompressFile(current);
                        }
					}
					return;
				}
				LogArchiver.log.Debug("Carpeta no existente o sin archivos .log para comprimir " + directory);
			}
			catch (Exception exception)
			{
				LogArchiver.log.Warn(exception, "No se pudo configurar un listener de log archiver del directorio: " + directory);
			}
		}
		/// <summary>
		/// Applies the same ".log" / ".archive" and "sent-email" checks as the startup sweep, to a
		/// single newly created file.
		/// </summary>
		private void OnLogCreated(object sender, FileSystemEventArgs e)
		{
		    bool flag;
            flag = e.FullPath.EndsWith(".log");
            if (!flag && !e.FullPath.EndsWith(".archive"))
                return;
            
            LogArchiver.log.Debug("Creando archvo: " + e.FullPath);
            if (IsLog(e.FullPath))
                return;

			if (!e.FullPath.Contains("sent-email"))
			{
				CompressFile(e.FullPath);
			}
		}
		private void OnLogRenamed(object sender, RenamedEventArgs e)
		{
            bool flag;
		    flag = e.FullPath.EndsWith(".log");
            if (!flag && !e.FullPath.EndsWith(".archive"))
                return;

			LogArchiver.log.Debug("Renombrando archivo " + e.OldFullPath + " a " + e.FullPath);
			// Unlike the create handler, a renamed file is compressed without the "sent-email"
			// check, as long as the new name does not end in ".log".
			if (!IsLog(e.FullPath))
			{
				CompressFile(e.FullPath);
			}
		}
		private void CompressFile(string logFilePath)
		{
		    bool locked = false;
		    try
		    {
                Logger logger = LogArchiver.log;
                logger.Debug("Iniciando compresión de archivo: " + logFilePath);
                // A locked file is polled every 500 ms for up to 10 seconds (about 20 checks). If
                // it is still locked after that, it is skipped and left uncompressed.
                if (IsLocked(logFilePath))
                {
                    Stopwatch stopwatch = new Stopwatch();
                    locked = true;
                    stopwatch.Start();
                    while (stopwatch.ElapsedMilliseconds < 10000)
                    {
                        Thread.Sleep(500);
                        locked = IsLocked(logFilePath);
                        if (!locked)
                            break;
                    }

                    if (locked)
                    {
                        LogArchiver.log.Warn("Iniciando compresión de archivo: " + logFilePath + ") El archivo ya no es un log");
                        return;
                    }
                }

                // ChangeExtension replaces only the last extension, so "app.1.archive" becomes
                // "app.1.zip". The file is added at the root of the archive with no folder path.
                var zipFileName = Path.ChangeExtension(logFilePath, ".zip");
                using (ZipFile zip = new ZipFile())
                {
                    zip.AddFile(logFilePath, "");
                    zip.Save(zipFileName);
                }

                // The original is deleted only after the zip has been saved; a failure in either
                // step is logged and the original is kept.
                File.Delete(logFilePath);
            }
            catch (Exception exception)
            {
                LogArchiver.log.Warn(exception, "No se pudo comprimir el archivo: " + logFilePath);
            }
		}

        /// <summary>
        /// Treats any IOException while opening for exclusive read as locked. Because
        /// FileNotFoundException is an IOException, a missing file also counts as locked and goes
        /// through the full wait.
        /// </summary>
        private bool IsLocked(string filePath)
        {
            try
            {
                var file = new FileInfo(filePath);
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
            }
            catch (IOException)
            {
                return true;
            }

            //file is not locked
            return false;
        }

        private bool IsLog(string filePath)
        {
            return filePath.EndsWith(".log");
        }

        /// <summary>
        /// Unsubscribes the handlers before disposing each watcher, so no further events reach this
        /// instance.
        /// </summary>
        public void Dispose()
		{
			if (this.logsFolderWatcher != null)
			{
				this.logsFolderWatcher.Renamed -= new RenamedEventHandler(this.OnLogRenamed);
				this.logsFolderWatcher.Created -= new FileSystemEventHandler(this.OnLogCreated);
				this.logsFolderWatcher.Dispose();
			}
			if (this.updaterLogsWatcher != null)
			{
				this.updaterLogsWatcher.Created -= new FileSystemEventHandler(this.OnLogCreated);
				this.updaterLogsWatcher.Renamed -= new RenamedEventHandler(this.OnLogRenamed);
				this.updaterLogsWatcher.Dispose();
			}
		}
	}
}
