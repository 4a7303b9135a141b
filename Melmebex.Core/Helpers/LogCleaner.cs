/*
 * Keeps the application's log folder and the updater's log folder trimmed to a fixed number of
 * files. A background loop does this at a set interval by deleting the oldest files by last write
 * time. Construction starts the loop. Dispose requests cancellation, the loop exits at its next
 * wait, and a continuation then disposes the token source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Melmebex.Core.Helpers
{
	public class LogCleaner : IDisposable
	{
		private static readonly Logger _logger;
		private static readonly int _numberOfLogsToKeep;
		private static readonly int _scanFolderIntervalInMillis;

		private readonly string _exeLogsFolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Consts.LOGS_FOLDER_NAME);
		private readonly string _updaterLogsFolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Consts.UPDATER_FOLDER_NAME, Consts.LOGS_FOLDER_NAME);

		private CancellationTokenSource _logCleanerTokenSource;

		public LogCleaner()
		{
			HandleTasks();
		}

		private void HandleTasks()
		{
			_logCleanerTokenSource = new CancellationTokenSource();
			// StartNew binds to the parameterless ScanFolders loop, and ContinueWith binds to
			// HandleTasks(Task), which runs once that loop has ended.
			Task.Factory.StartNew(ScanFolders, _logCleanerTokenSource.Token).ContinueWith(HandleTasks);
		}

		private void ScanFolders(string folderPath)
		{
			try
			{
				if (!Directory.Exists(folderPath))
					return;

				// Only files directly inside the folder are listed, sorted oldest first so the
				// front of the list is what gets deleted.
				var files = Directory.EnumerateFiles(folderPath)
										.Select(fileName => new FileInfo(fileName))
										.OrderBy(info => info.LastWriteTime)
										.ToList();

				// Example: 12 files with 10 to keep gives 2, which removes the two oldest entries
				// from the front of the list.
				var filesToDeleteCount = files.Count > _numberOfLogsToKeep ? files.Count - _numberOfLogsToKeep : 0;
				if (filesToDeleteCount <= 0)
					return;

				var filesToDelete = new List<FileInfo>();
				while (filesToDeleteCount > 0)
				{
					filesToDelete.Add(files.ElementAt(0));
					files.RemoveAt(0);
					filesToDeleteCount--;
				}

				filesToDelete.DeleteFiles();
			}
			catch (Exception ex)
			{
				// A failure is only logged as a warning, so one failing folder neither skips the
				// other folder nor ends the loop.
				_logger.Warn(ex, "ScanFolders failed for folder: " + folderPath);
			}
		}

		public void Dispose()
		{
			_logCleanerTokenSource?.Cancel();
		}

		static LogCleaner()
		{
			_logger = LogManager.GetCurrentClassLogger();
			_numberOfLogsToKeep = Consts.NUMBER_OF_LOGS_TO_KEEP;
			_scanFolderIntervalInMillis = Consts.SCAN_FOLDERS_INTERVAL_IN_MILLIS;
		}

		private void ScanFolders()
		{
			do
			{
				ScanFolders(_exeLogsFolderPath);
				ScanFolders(_updaterLogsFolderPath);
			}
			while (!SpinWait.SpinUntil(AbortRequested, _scanFolderIntervalInMillis));

			_logger.Debug("LogCleaner task finished");
		}

		private bool AbortRequested()
		{
			return _logCleanerTokenSource.IsCancellationRequested;
		}

		private void HandleTasks(Task task)
		{
			_logCleanerTokenSource?.Dispose();
		}
	}
}
