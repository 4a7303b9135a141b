namespace Melmebex.Updater
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Linq;
    using NLog;
    using Microsoft.Win32;

    /// <summary>
    /// The updater.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// The logger for the Updater class.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The installer location inside the extracted update.
        /// </summary>
        private static readonly string InstallerSubPath = @"PMBAK.msi";

        /// <summary>
        /// The application name used for the registry version entries.
        /// </summary>
        private static readonly string RegisteredAppName = "PCServ.exe";

        /// <summary>
        /// The required content of the registry "Root" value.
        /// </summary>
        private static readonly string RootFilter = "CZ.TELBETEC";

        /// <summary>
        /// The dir attribute constant.
        /// </summary>
        private static readonly int FileAttributeDirectory = 16;

        /// <summary>
        /// The file attribute constant.
        /// </summary>
        private static readonly int FileAttributeFile = 32;

        /// <summary>
        /// The update file (.zip) fullname.
        /// </summary>
        private string updateFile;

        /// <summary>
        /// The client fullname.
        /// </summary>
        private string clientPath;

        /// <summary>
        /// The backup folder.
        /// </summary>
        private string backupFolder;

        /// <summary>
        /// The temp folder.
        /// </summary>
        private string tempFolder;

        /// <summary>
        /// Indicates whether this is update of a self-updated application.
        /// If true, the updater won't relaunch itself, won't write the version to the registry
        /// and will install into the parent folder of the application folder.
        /// </summary>
        private bool isSelfUpdate;

        /// <summary>
        /// The waiting time in ms before update.
        /// </summary>
        private int waitTime;

        /// <summary>
        /// Indicates whether the extracted update contains the RD folder.
        /// </summary>
        private static bool rdFolderFound;

        /// <summary>
        /// Initializes a new instance of the <see cref="Updater"/> class.
        /// </summary>
        /// <param name="args">
        /// See arg list.
        /// </param>
        public Updater(string[] args)
        {
            this.ParseArguments(args);
        }

        /// <summary>
        /// The import.
        /// </summary>
        /// <param name="pszPath">
        /// The resulting relative path.
        /// </param>
        /// <param name="pszFrom">
        /// The start path.
        /// </param>
        /// <param name="dwAttrFrom">
        /// The attributes of the start path.
        /// </param>
        /// <param name="pszTo">
        /// The end path.
        /// </param>
        /// <param name="dwAttrTo">
        /// The attributes of the end path.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        [DllImport("shlwapi.dll", SetLastError = true)]
        private static extern int PathRelativePathTo(
            StringBuilder pszPath,
            string pszFrom,
            int dwAttrFrom,
            string pszTo,
            int dwAttrTo);

        /// <summary>
        /// Reads the command line arguments.
        /// </summary>
        /// <param name="args">
        /// The arguments.
        /// </param>
        private void ParseArguments(string[] args)
        {
            try
            {
                this.backupFolder = Path.Combine(Path.GetTempPath(), "Updater", "Backup");
                this.tempFolder = Path.Combine(Path.GetTempPath(), "Updater", "Temp");

                if (args.Length != 0)
                {
                    this.updateFile = Path.GetFullPath(args[0]);
                }

                if (args.Length > 1)
                {
                    this.clientPath = args[1];
                }

                if (args.Length > 2)
                {
                    this.isSelfUpdate = args[2].Equals("1", StringComparison.CurrentCultureIgnoreCase);
                }

                if (args.Length > 3)
                {
                    int.TryParse(args[3], out this.waitTime);
                }

                Log.Debug("Backup folder: " + this.backupFolder);
                Log.Debug(string.Format("Self update: {0}", this.isSelfUpdate));
                Log.Debug("Application: " + this.clientPath);
                Log.Debug(string.Format("Wait time: {0} ms", this.waitTime));
                Log.Debug("Temp folder: " + this.tempFolder);
                Log.Debug("Update file: " + this.updateFile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The run update.
        /// </summary>
        /// <returns>
        /// The <see cref="eResult"/>.
        /// </returns>
        public eResult RunUpdate()
        {
            Log.Debug("Let's update the app!");

            if (string.IsNullOrWhiteSpace(this.updateFile) || !File.Exists(this.updateFile) 
                || !Path.GetExtension(this.updateFile).Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
            {
                Log.Fatal("Путь к файлу обновления пустой или указан неверно.");

                return eResult.eErrorFileNotFound;
            }

            if (string.IsNullOrWhiteSpace(this.clientPath))
            {
                Log.Fatal("Путь к программе не должен быть пустым.");

                return eResult.eFatalEmptyOperand;
            }

            if (this.waitTime > 0)
            {
                Log.Debug("\r\nОжидание в этот момент (закрытия программы) необходимо согласно заданным параметрам. Ожидание {0} мс...\r\n", this.waitTime);

                System.Threading.Thread.Sleep(this.waitTime);
            }

            var path = Path.GetFullPath(this.clientPath);
            if (!File.Exists(path))
            {
                Log.Fatal("Файл программы, которую требуется обновить ({0}) не существует. Возможно, для нее необходимо указать ее родительскую папку в качестве цели обновления.", path);

                return eResult.eFatalFileExistenceConflict;
            }

            Log.Info(
                "Been started to update the '{0}' app with '{1}' update filter.",
                Path.GetFileName(path),
                this.updateFile);

            FileVersionInfo clientVersion = FileVersionInfo.GetVersionInfo(path);
            Log.Info("Current file version: " + clientVersion.FileVersion);

            // Создадим при необходимости папку с бекапом.
            if (!Directory.Exists(this.backupFolder))
            {
                Log.Debug("Folder {0} does not exist; trying to create it...", this.backupFolder);
                Directory.CreateDirectory(this.backupFolder);
            }

            // Создадим при необходимости папку с временными данными обновления.
            if (!Directory.Exists(this.tempFolder))
            {
                Log.Debug("Folder {0} does not exist; trying to create it...", this.tempFolder);
                Directory.CreateDirectory(this.tempFolder);
            }

            // Распакуем апдейт во временную папку.
            string temp;
            var result = this.ExtractUpdate(this.updateFile, out temp);
            if (result != eResult.eSuccess)
            {
                this.Cleanup();

                return result;
            }

            // Скопируем апдейтер во временную папку и перезапустим его оттуда.
            string backup;
            if (rdFolderFound && !this.isSelfUpdate)
            {
                Log.Debug("Make backup before update...");
                var backupPath = Path.GetFullPath(Path.Combine(this.tempFolder, @"Copy1\"));
                var clientName = Process.GetCurrentProcess().MainModule.FileName;
                var updaterFolder = Path.GetDirectoryName(Assembly.GetAssembly(this.GetType()).Location);
                if (Directory.Exists(backupPath))
                {
                    Directory.Delete(backupPath, true);
                }

                Directory.CreateDirectory(backupPath);

                if (!this.CopyFolder(updaterFolder, backupPath))
                {
                    Log.Debug("Copying failed.");
                    this.Cleanup();

                    return eResult.eErrorCopyingFile;
                }

                var argString = string.Format("\"{0}\" \"{1}\" {2}", this.updateFile, clientName, 1);

                var clientBackupPath = Path.Combine(backupPath, Path.GetFileName(clientName));

                Process.Start(clientBackupPath, argString);

                // Дальнейшее выполнение происходит в резервном экземпляре Updater'a.
                Log.Info("Путь к резервной версии апдейтера: " + clientBackupPath + ", Аргументы: " + argString);
                Log.Info("Резервная версия апдейтера находится в папке " + backupPath + ". Завершаем текущую версию апдейтера.");

                return eResult.eUpdateInNewInstance;
            }
            
            result = this.StopApplication();
            if (result != eResult.eSuccess)
            {
                this.Cleanup();

                return result;
            }

            // Копируем новую версию приложения.
            result = this.BackupApplication(temp, out backup);
            if (result != eResult.eSuccess)
            {
                this.Cleanup();

                return result;
            }

            result = this.InstallUpdate(temp, true);
            if (result != eResult.eSuccess)
            {
                // Отвечает за раскид бекапа по структуре папки обновления и местам его хождения.
                this.InstallUpdate(backup, false);

                this.Cleanup();

                return result;
            }

            this.Cleanup();
            clientVersion = FileVersionInfo.GetVersionInfo(path);

            if (!this.isSelfUpdate)
            {
                this.UpdateApplicationVersion(RegisteredAppName, clientVersion);
            }

            Log.Info("Current file version: " + clientVersion.FileVersion);

            Log.Info("Update complete!");

            return eResult.eSuccess;
        }

        /// <summary>
        /// Deletes the update file and the backup and temp folders.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                File.Delete(this.updateFile);
                Directory.Delete(this.backupFolder, true);
                Directory.Delete(this.tempFolder, true);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Удаление какого-либо элемента потерпело неудачу.");
            }
        }

        /// <summary>
        /// Asks the running instances of the application to close.
        /// </summary>
        /// <returns>
        /// The <see cref="eResult"/>.
        /// </returns>
        private eResult StopApplication()
        {
            var current = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(this.clientPath));

            Log.Info("Verify the app can be safely stopped: {0}", this.clientPath);

            if (procs.Length == 0)
            {
                return eResult.eSuccess;
            }

            var safe = true;
            foreach (var entry in procs)
            {
                if (entry.Id == current.Id || entry.HasExited)
                {
                    continue;
                }

                Log.Debug("Request process to close: {0}", entry.Id);

                entry.CloseMainWindow();
                entry.WaitForExit(10000);
                if (entry.HasExited)
                {
                    Log.Info(string.Format("Looks like the process {0} is closed.", entry.Id));

                    continue;
                }

                Log.Error(string.Format("Looks like the process {0} was not closed on notice. You can try to stop it manually.", entry.Id));

                safe = false;
            }

            if (!safe)
            {
                Log.Fatal("App {0} can't be safely stopped.", this.clientPath);
                return eResult.eFatalUnknownConflict;
            }

            return eResult.eSuccess;
        }

        /// <summary>
        /// Copies the application folder into a new backup folder.
        /// </summary>
        /// <param name="updateFolder">
        /// The extracted update folder.
        /// </param>
        /// <param name="backupPath">
        /// The created backup folder.
        /// </param>
        /// <returns>
        /// The <see cref="eResult"/>.
        /// </returns>
        private eResult BackupApplication(string updateFolder, out string backupPath)
        {
            try
            {
                backupPath = Path.GetFullPath(
                    Path.Combine(
                        this.backupFolder,
                        string.Format(
                            "Backup_{0}_{1:yyyyMMdd_HHmmss}",
                            Path.GetFileNameWithoutExtension(this.clientPath), 
                            DateTime.Now)));

                if (Directory.Exists(backupPath))
                {
                    Directory.Delete(backupPath);
                }

                var path = Path.GetDirectoryName(this.clientPath);

                Directory.CreateDirectory(backupPath);

                if (!Directory.Exists(path))
                {
                    return eResult.eErrorFolderNotFound;
                }

                Log.Info("Start to backup; target folder: '" + backupPath + "'");
                
                if (!this.CopyFolder(path, backupPath))
                {
                    return eResult.eErrorCopyingFile;
                }

                return eResult.eSuccess;
            }
            catch (Exception ex)
            {
                Log.Fatal("Критическая ошибка при обработке файогов обновления: " + ex.Message);

                backupPath = string.Empty;
                return eResult.eErrorFolderNotFound;
            }
        }

        /// <summary>
        /// Extracts the update archive into a new temp folder.
        /// </summary>
        /// <param name="zipFile">
        /// The update archive.
        /// </param>
        /// <param name="extractFolder">
        /// The folder the update was extracted to.
        /// </param>
        /// <returns>
        /// The <see cref="eResult"/>.
        /// </returns>
        private eResult ExtractUpdate(string zipFile, out string extractFolder)
        {
            try
            {
                extractFolder = Path.GetFullPath(
                        Path.Combine(
                            this.tempFolder,
                            Guid.NewGuid().ToString("N")));

                Log.Info("Start extracting the {0} file...", zipFile);

                using (var archive = Ionic.Zip.ZipFile.Read(zipFile))
                {
                    archive.ExtractAll(extractFolder);
                }

                if (Directory.Exists(Path.Combine(extractFolder, @"RD\")))
                {
                    rdFolderFound = true;
                }

                return eResult.eSuccess;
            }
            catch (Exception ex)
            {
                extractFolder = null;
                Log.Fatal(ex, "Ошибка при распаковке апдейта");

                return eResult.eErrorDecompress;
            }
        }

        /// <summary>
        /// Runs the bundled installers and copies the files into the application folder.
        /// </summary>
        /// <param name="sourceFolder">
        /// The folder with the files to install.
        /// </param>
        /// <param name="runInstallers">
        /// Whether the bundled installers are run.
        /// </param>
        /// <returns>
        /// The <see cref="eResult"/>.
        /// </returns>
        private eResult InstallUpdate(string sourceFolder, bool runInstallers)
        {
            Process process = null;
            try
            {
                string temp = Path.Combine(sourceFolder, InstallerSubPath);
                if (runInstallers && Directory.Exists(temp))
                {
                    var exeFileName = Directory.GetFiles(temp).FirstOrDefault(f => 
                        f.EndsWith(".msi") || f.EndsWith(".exe"));
                    if (exeFileName != null)
                    {
                        Log.Info("\r\nОбнаружен файл для запуска: " + exeFileName);

                        process = Process.Start(exeFileName);
                        if (!process.WaitForExit(300000))
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                        Log.Debug(string.Format("Файл '{0}' выполнен, код выхода: {1}", exeFileName, process.ExitCode));

                        if (process.ExitCode != 0)
                        {
                            return eResult.eErrorRunningFile;
                        }
                    }
                }

                var path = this.clientPath;
                var results = Path.GetFullPath(!this.isSelfUpdate || !runInstallers ? Path.GetDirectoryName(path) : Directory.GetParent(Path.GetDirectoryName(path)).FullName);
                foreach (
                    var entry in
                        Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    var folderPath = entry.Replace(sourceFolder, results);
                    Log.Debug("\r\nВЫВОД СТРУКТУРЫ ПАПКИ (FOLDER PATH) ПОСЛЕ ОБНОВЛЕНИЯ: {0}\r\n", folderPath);
                    Directory.CreateDirectory(folderPath);
                }

                foreach (var entry in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories))
                {
                    var filePath = entry.Replace(sourceFolder, results);
                    if (!runInstallers && filePath.StartsWith(AppDomain.CurrentDomain.BaseDirectory))
                    {
                        // Бекап не пишется поверх работающего апдейтера (его сборок и открытого лога).
                        continue;
                    }

                    Log.Debug("Copying: '{0}' to '{1}'", entry, filePath);
                    File.Copy(entry, filePath, true);
                }

                return eResult.eSuccess;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Ошибка при копирвоании файлов");

                return eResult.eErrorCopyingFile;
            }
            finally
            {
                if (Directory.Exists(sourceFolder))
                {
                    Directory.Delete(sourceFolder, true);
                }
            }
        }

        /// <summary>
        /// Copies the folder structure and the files that are not yet present.
        /// </summary>
        /// <param name="source">
        /// The source folder.
        /// </param>
        /// <param name="target">
        /// The target folder.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool CopyFolder(string source, string target)
        {
            try
            {
                var directories = Directory.GetDirectories(source, "*", SearchOption.AllDirectories);
                foreach (var item in directories)
                {
                    var folderName = GetRelativePath(source, item);
                    var dfPath = Path.GetFullPath(Path.Combine(target, folderName));

                    if (!Directory.Exists(dfPath))
                    {
                        Directory.CreateDirectory(dfPath);
                    }
                }

                var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
                foreach (var item in files)
                {
                    var fileName = GetRelativePath(source, item);
                    var fPath = Path.GetFullPath(Path.Combine(target, fileName));

                    if (File.Exists(fPath))
                    {
                        continue;
                    }

                    File.Copy(item, fPath, false);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the relative path between two paths.
        /// </summary>
        /// <param name="fromPath">
        /// The start path.
        /// </param>
        /// <param name="toPath">
        /// The end path.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// </exception>
        private static string GetRelativePath(string fromPath, string toPath)
        {
            int fromAttribute, toAttribute;
            fromAttribute = GetPathAttribute(fromPath);
            var entry = new StringBuilder(255);
            toAttribute = GetPathAttribute(toPath);

            if (PathRelativePathTo(entry, fromPath, fromAttribute, toPath, toAttribute) == 0)
            {
                throw new ArgumentException("Paths must have a common prefix");
            }

            return entry.ToString();
        }

        /// <summary>
        /// Gets the attribute of a directory or file path.
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        /// <exception cref="FileNotFoundException">
        /// </exception>
        private static int GetPathAttribute(string path)
        {
            var dir = new DirectoryInfo(path);
            if (dir.Exists)
            {
                return FileAttributeDirectory;
            }

            var file = new FileInfo(path);
            if (file.Exists)
            {
                return FileAttributeFile;
            }

            throw new FileNotFoundException();
        }

        /// <summary>
        /// The update application version.
        /// </summary>
        /// <param name="appName">
        /// The app name.
        /// </param>
        /// <param name="appVersion">
        /// The app version.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool UpdateApplicationVersion(string appName, FileVersionInfo appVersion)
        {
            try
            {
                Log.Debug(string.Format("appName: {0} | appVersion: {1}", appName, appVersion));
                string registryPath;                

                registryPath = @"Software\Lorrefen\Melmebex\Settings\" + appName;

                if (this.UpdateRegistryVersion(true, registryPath, appName, appVersion))
                {
                    return true;
                }

                if (this.UpdateRegistryVersion(false, registryPath, appName, appVersion))
                {
                    return true;
                }

                registryPath = @"Software\Lorrefen\Melmebex2\Settings\" + appName;

                if (this.UpdateRegistryVersion(true, registryPath, appName, appVersion))
                {
                    return true;
                }

                if (this.UpdateRegistryVersion(false, registryPath, appName, appVersion))
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting application version");

                return false;
            }
        }

        /// <summary>
        /// Writes the version into the registry key if its root matches.
        /// </summary>
        /// <param name="localMachine">
        /// Whether the key is looked up in HKLM instead of HKCU.
        /// </param>
        /// <param name="registryPath">
        /// The registry path.
        /// </param>
        /// <param name="appName">
        /// The app name.
        /// </param>
        /// <param name="appVersion">
        /// The app version.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool UpdateRegistryVersion(bool localMachine, string registryPath, string appName, FileVersionInfo appVersion)
        {
            try
            {
                using (var key = localMachine ? Registry.LocalMachine.OpenSubKey(registryPath, true) :
                                                Registry.CurrentUser.OpenSubKey(registryPath, true))
                {
                    if (key != null)
                    {
                        var root = key.GetValue("Root") as string;
                        if (root != null && root.Contains(RootFilter))
                        {
                            return this.WriteVersionValues(key, appVersion);
                        }

                        key.Close();
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error looking in the registry path.");

                return false;
            }
        }

        /// <summary>
        /// Overwrites the existing version values of the registry key.
        /// </summary>
        /// <param name="key">
        /// The registry key.
        /// </param>
        /// <param name="version">
        /// The version.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool WriteVersionValues(RegistryKey key, FileVersionInfo version)
        {
            try
            {
                var values = key.GetValueNames();
                if (values.Contains("WindowState"))
                {                    
                    key.SetValue("WindowState", version.FileVersion, RegistryValueKind.String);
                    Log.Debug("Запись ключа WindowState исполнена " + version.FileVersion);
                }

                if (values.Contains("KeyMinor"))
                {
                    key.SetValue("KeyMinor", version.FileMinorPart, RegistryValueKind.DWord);
                    Log.Debug(string.Format("Запись ключа KeyMinor исполнена {0}", version.FileMinorPart));
                }

                if (values.Contains("BuildNumber"))
                {
                    key.SetValue("BuildNumber", version.FileBuildPart, RegistryValueKind.DWord);
                    Log.Debug(string.Format("Запись ключа BuildNumber исполнена {0}",
                        version.FileBuildPart));
                }

                if (values.Contains("KeyMajor"))
                {
                    key.SetValue("KeyMajor", version.FileMajorPart, RegistryValueKind.DWord);
                    Log.Debug(string.Format("Запись ключа KeyMajor исполнена {0}",
                        version.FileMajorPart));
                }

                if (values.Contains("VersionMinor"))
                {
                    key.SetValue("VersionMinor", version.FileMinorPart, RegistryValueKind.DWord);
                    Log.Debug(string.Format("Запись ключа VersionMinor исполнена {0}",
                        version.FileMinorPart));
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting app version in the registry.");

                return false;
            }
        }
    }
}
