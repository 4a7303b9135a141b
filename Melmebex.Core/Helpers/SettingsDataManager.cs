/*
 * Holds one process-wide Settings object, loaded lazily from a JSON file beside the executing
 * assembly and written back by SaveSettings. Reading and saving share a single lock. The getter
 * always returns a non-null instance, falling back to defaults when the file is missing or fails
 * to load.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using NLog;
using Melmebex.Core.Models;

namespace Melmebex.Core.Helpers
{
	public static class SettingsDataManager
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();
		private static object _listLock;
		private static string _settingsFile;
		private static string _workingDirectory;
		private static bool _dontSaveSettings;
		private static Settings _settings;

		public static bool DontSaveSettings
		{
			get { return _dontSaveSettings; }
			set { _dontSaveSettings = value; }
		}

		static SettingsDataManager()
		{
			_listLock = new object();
			_workingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		}

		public static Settings Settings
		{
			get
			{
				lock (_listLock)
				{
					// The path is resolved on first access, and SaveSettings relies on this by
					// reading Settings before using _settingsFile.
					if (string.IsNullOrEmpty(_settingsFile))
						_settingsFile = Path.Combine(_workingDirectory, Consts.SETTINGS_FILE_NAME);

					// A missing file or a failed load leaves _settings null. The next line then
					// caches a new default object, so later reads do not retry the file.
					if (_settings == null)
						LoadSettings();

					return (_settings ?? (_settings = new Settings()));
				}
			}
		}

		private static void LoadSettings()
		{
			try
			{
				_logger.Debug("LoadSettings from file: " + _settingsFile);
				if (File.Exists(_settingsFile))
				{
					var json = File.ReadAllText(_settingsFile);
					_settings = JsonConvert.DeserializeObject<Settings>(json);

					// Deserializing the JSON text null yields null.
					if(_settings == null)
						_settings = new Settings();
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to LoadSettings");
			}
		}

		public static void SaveSettings()
		{
			// This flag is checked before the lock is taken, so a suppressed save touches neither
			// the lock nor the file.
			if (DontSaveSettings)
				return;

			lock (_listLock)
			{
				try
				{
					// Reading Settings re-enters _listLock on the same thread, which Monitor locks
					// allow. It also guarantees there is an object to write.
					var json = JsonConvert.SerializeObject(Settings, Formatting.Indented);
					_logger.Debug("SaveSettings to: " + _settingsFile);
					File.WriteAllText(_settingsFile, json);
				}
				catch (Exception ex)
				{
					_logger.Error(ex, "Failed to SaveSettings");
				}
			}
		}
	}
}
