/*
 * Checks a server for a newer version of the application or of its separate updater, downloads the
 * update file into a temp subfolder and starts the updater process, which ends this application.
 * The constructor records the current versions and starts a background cleanup task. RunFirstCheck
 * asks the server, and it either launches the updater at once with a file downloaded earlier or
 * starts a background download. A successful download stores the file path in
 * _actualUpdateFileName and raises NewUpdateAvailable, after which StartForcedUpdate can hand that
 * stored path to the updater.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Melmebex.Core;
using Melmebex.Core.Helpers;
using Melmebex.Core.Models.APIModels;
using Melmebex.Core.Models.EventModels;

namespace Melmebex.BusinessLogic.BusinessLogic
{
    /// <summary>
    /// Класс для проведения процесса обновления
    /// </summary>
    public partial class UpdateManager : IDisposable
    {
        #region Statics and Consts

        /// <summary>
        /// Shared by every instance; the API command strings below are set only in the static
        /// constructor.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly string DownloadApiCommand;
        private static readonly string ControlApiCommand;

        #endregion Statics and Consts

        #region Privates

        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Stays empty until DownloadProcess succeeds, so StartForcedUpdate called earlier passes
        /// an empty path to the updater.
        /// </summary>
        private string _actualUpdateFileName = string.Empty;

        /// <summary>
        /// Passed to the updater as its second argument.
        /// </summary>
        private string _appFullPath = Extensions.GetFullPath(Consts.APP_EXE_NAME);
        private string _updaterFullPath = string.Empty;

        /// <summary>
        /// Compared with the server's VersionInfo to decide whether the main application needs
        /// updating.
        /// </summary>
        private Version _curSoftwareVersion;
        /// <summary>
        /// If this is null, the updater version check in CheckHaveUpdate is skipped entirely.
        /// </summary>
        private Version _curUpdaterSoftwareVersion;

        /// <summary>
        /// Read once in the constructor; it gates both launching the updater and raising
        /// NewUpdateAvailable.
        /// </summary>
        private bool _isUpdaterExist;

        #endregion Privates

        #region Events

        /// <summary>
        /// Событие обнаружения новой версии / обновления
        /// </summary>
        public event EventHandler<UpdateInfo> NewUpdateAvailable;

        #endregion Events

        #region Init

        /// <summary>
        /// Инициализация менеджера обновления
        /// </summary>
        public UpdateManager()
        {
            _updaterFullPath = Extensions.GetFullPath(Consts.UPDATER_RELATIVE_PATH);
            _curSoftwareVersion = Helpers.GetSoftwareVersion();
            _curUpdaterSoftwareVersion = Helpers.GetUpdaterSoftwareVersion();
            _logger.Debug(@"Текущая версия ПО: {0}; Текущая версия ПО Обновления: {1}", _curSoftwareVersion, _curUpdaterSoftwareVersion);

            // CheckForUpdate only starts a task, so the constructor does not wait for the cleanup
            // to finish.
            CheckForUpdate();
            _isUpdaterExist = File.Exists(_updaterFullPath);
        } 

        #endregion Init

        #region Public

        /// <summary>
        /// Выполнение тяжелого обновления, /// С этим процессом программа перестает быть работоспособной - /// ВСЕ процессы, занятые работой с апи сервиса - БУДУТ ОСТАНОВЛЕНЫ! 
        /// /// Работа программы будет состоять только в фоновом завершении процесса и запуска обновления, /// ВНИМАНИЕ: При вызове метода - программа будет завершена, /// по окончанию работы updater - программа будет запущена повторно
        /// </summary>
        /// <returns></returns>
        public bool StartForcedUpdate()
        {
            _logger.Debug(@"Старт принудительного обновления: " + _actualUpdateFileName);
            // StartUpdater ends the process on success, so a returned value is always false.
            return StartUpdater(_actualUpdateFileName);
        }

        /// <summary>
        /// Запуск первоначального поиска обновлений
        /// </summary>
        public void RunFirstCheck()
        {
            string fullPath;
            // True only when a non-empty file from an earlier download already sits in the temp
            // folder; otherwise a download may have started in the background.
            if (CheckHaveUpdate(out fullPath))
                StartUpdater(fullPath);
        }

        #endregion Public

        #region Privates

        /// <summary>
        /// Запуск проверки обновлений
        /// </summary>
        private void CheckForUpdate()
        {
            // A new source is created on each call; ContinueProcess disposes it once the cleanup
            // task has finished.
            _cancellationTokenSource = new CancellationTokenSource();
            Task.Factory.StartNew(CleanOldUpdateFiles, _cancellationTokenSource.Token).ContinueWith(ContinueProcess);
        }

        /// <summary>
        /// Проверка наличя старых файлов (обновлений)
        /// </summary>
        private static void CheckExistOldUpdateFiles(string directoryPath, bool isGodMode)
        {
            if (!Directory.Exists(directoryPath))
                return;
            try
            {
                //Получаем все файлы обновлений из папки обновлений
                var filesInfos = Directory.EnumerateFiles(directoryPath, Consts.ALL_EXT_IN_TEMP).Select(x => new FileInfo(x)).OrderByDescending(x => x.LastWriteTime);
                List<FileInfo> fi = filesInfos.ToList();

                //Удаляем все файлы, которые на данный момент не используются
                if (!isGodMode)
                {
                    // Outside god mode the newest file is kept: with three files, the latest stays
                    // and the two older ones are deleted. In god mode all of them are deleted.
                    if (fi.Count > 0)
                        fi.RemoveAt(0);
                }

                Helpers.DeleteFiles(fi);

            }
            catch (Exception ex)
            {
                // A failure here is only logged, so cleanup problems never stop the update check.
                _logger.Warn(ex, @"Ошибка при удалении старых файлов обновлений");
            }
        }

        /// <summary>
        /// Проверка фоновых обновлений, /// И проверка доступности обновления updater
        /// </summary>
        private bool CheckHaveUpdate(out UpdateModel apiUpdateModel)
        {
            var isSuccess = false;

            apiUpdateModel = null;
            try
            {
                // With no token the request becomes "v3/download/?"; with token "abc" it becomes
                // "v3/download/abc".
                var request = (string.IsNullOrEmpty(SettingsDataManager.Settings.Token))
                    ? DownloadApiCommand + ControlApiCommand
                    : DownloadApiCommand + SettingsDataManager.Settings.Token;


                apiUpdateModel = Singleton<MelmebexBusinessLogic>.Instance.ApiClient.ApiRequest<UpdateModel>(request, 
                    "Обновление системы: {UpdateModel}");

                //Если есть что-либо в путях
                if (!string.IsNullOrEmpty(apiUpdateModel?.Version))

                    //И версия ПО на сервере больше версии ПО в сборке - делаем запрос
                    if (apiUpdateModel.VersionInfo > _curSoftwareVersion)
                    {
                        // ActualUpdateDownloadLink tells the callers which of the two links to
                        // download, so it must be set before returning true.
                        apiUpdateModel.ActualUpdateDownloadLink = apiUpdateModel.DownloadLink;
                        isSuccess = true;
                        _logger.Info(@"Доступно обновление " + apiUpdateModel.Version + " , SoftwareDownloadFullPath - " + apiUpdateModel.DownloadLink);
                        // Example: server version 1.2.0 against a current 1.1.0 returns true here
                        // with the application link.
                        return isSuccess;
                    }


                // Reached only when there is no newer application; a newer updater then selects
                // the updater link.
                if (!string.IsNullOrEmpty(apiUpdateModel?.UpdaterVersion) && _curUpdaterSoftwareVersion != null)
                    if (apiUpdateModel.UpdaterVersionInfo > _curUpdaterSoftwareVersion)
                    {
                        apiUpdateModel.ActualUpdateDownloadLink = apiUpdateModel.UpdaterDownloadLink;
                        isSuccess = true;
                        _logger.Info(@"Доступно Обновление Обновлятора ПО " + apiUpdateModel.UpdaterVersion + @" , SoftwareDownloadFullPath - " + apiUpdateModel.UpdaterDownloadLink);
                    }



            }
            catch (Exception ex)
            {
                _logger.Warn(ex, @"Ошибка при проверке обновления");
                // Any failure of the request or of the version comparison counts as "no update".
                return false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Запрос обновления, /// Оповещение интерфейса, если он доступен
        /// </summary>
        private bool CheckHaveUpdate(out string fullPath)
        {
            var result = false;
            fullPath = string.Empty;

            try
            {
                UpdateModel apiUpdateModel;

                if (!CheckHaveUpdate(out apiUpdateModel))
                    return false;


                var filePath = apiUpdateModel.ActualUpdateDownloadLink;
                // A link ending in "?" is treated as not available, and nothing is downloaded.
                if (filePath.EndsWith(@"?"))
                {
                    _logger.Warn(@"Ссылка на обновление не существует! " + apiUpdateModel.ActualUpdateDownloadLink + " повторите попытку позже");
                    return false;
                }

                //Получем имя файла обновления, с расширением
                var fileName = Path.GetFileName(new Uri(apiUpdateModel.ActualUpdateDownloadLink).LocalPath);

                var path = Path.Combine(Path.GetTempPath(), AppInfo.TempFolderName);

                var updateFullPath = Path.Combine(path, fileName);

                if (File.Exists(updateFullPath))
                {
                    var file = new FileInfo(updateFullPath);

                    // A zero-length file is deleted and not downloaded again in this call, so the
                    // method returns false and the next check downloads it.
                    if (file.Length == 0)
                        File.Delete(updateFullPath);
                    else
                    {
                        fullPath = updateFullPath;
                        _logger.Debug(@"Обновление скачано ранее! " + updateFullPath);
                        result = true;
                    }
                }
                else
                {
                    //Начинаем загрузку
                    Task.Factory.StartNew(() => DownloadProcess(apiUpdateModel));
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, @"Ошибка при проверке обновления");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Процесс загрзки обновления /// Оповещение интерфейса, если он доступен
        /// </summary>
        private void DownloadProcess(UpdateModel apiUpdateModel)
        {

            var downloadUri = new Uri(apiUpdateModel.ActualUpdateDownloadLink);
            var fileName = Path.GetFileName(downloadUri.LocalPath);
            var path = Path.Combine(Path.GetTempPath(), AppInfo.TempFolderName);

            // Creates the temp subfolder that CheckHaveUpdate only reads from.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            var saveFileFullPath = Path.Combine(path, fileName);

            _logger.Debug($@"Старт скачивания файла: {downloadUri} , в путь: {saveFileFullPath}");

            // Runs on a background thread, so the event below is raised from that thread, not from
            // the caller's.
            var isSuccess = Singleton<MelmebexBusinessLogic>.Instance.ApiClient.DownloadFile(downloadUri, saveFileFullPath);

            _logger.Log(isSuccess ? LogLevel.Info : LogLevel.Warn, 
                isSuccess 
                    ? $"Файл обновления {apiUpdateModel.Version} загружен"
                    : $"Загрузка обновления {apiUpdateModel.Version} прошла с ошибкой");

            if (isSuccess)
            {
                // Only here is the path stored for StartForcedUpdate to use.
                _actualUpdateFileName = saveFileFullPath;

                OnNewUpdateAvailable(new UpdateInfo()
                {
                    ShowDialog = true,
                    Version = apiUpdateModel.Version,
                });
            }
                
            else
            {
                try
                {
                    if (File.Exists(saveFileFullPath))
                    {
                        // Removes a partly written file so that a later check does not take it for
                        // a finished download.
                        File.Delete(saveFileFullPath);
                    }
                    
                }
                catch(Exception ex)
                {
                    _logger.Warn(ex, $@"Ошибка удаления файла обновления скачанного с ошибкой авто-скачивания: {saveFileFullPath}");
                }
            }
                
        }

        /// <summary>
        /// Запуск updater
        /// </summary>
        private bool StartUpdater(string updateFullPath)
        {
            _logger.Debug(@"Запуск Обновления: " + updateFullPath);

            // When the updater file is missing, this only logs the message and then returns false.
            if (!_isUpdaterExist) 
                _logger.Warn(@"Updater не найден по указанному пути: {0}! Запуск обновления в принудительном режиме!", _updaterFullPath);
            else
            {
                try
                {
                    // Business logic and the communication service are shut down before the
                    // updater starts.
                    Singleton<MelmebexBusinessLogic>.Instance.Dispose();
                    var process = new System.Diagnostics.Process();

                    Singleton<CommunicationServiceManager>.Instance.Stop();

                    var arguments = @""""
                                    + updateFullPath
                                    + @""" """
                                    + _appFullPath
                                    + @""" ";
                    process.StartInfo.Arguments = arguments;

                    _logger.Info(@"Запуск обновления: " + arguments);
                    
                    process.StartInfo.FileName = _updaterFullPath;

                    process.Start();

                    // Exits right after the start call and does not wait for the updater, so it
                    // can replace the application's files.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, @"Ошибка при запуске updater");
                }
            }
            
            // Reached only when the updater is missing or its launch threw.
            return false;
        }

        /// <summary>
        /// Отправка события в интерфейс - только если на него есть подписки
        /// </summary>
        private void OnNewUpdateAvailable(UpdateInfo e)
        {
            var handler = NewUpdateAvailable;
            // The event is raised only when there are subscribers and the updater file exists;
            // otherwise the downloaded update is announced to no one.
            if (handler != null)
            {
                if (_isUpdaterExist)
                {
                    NewUpdateAvailable(this, e);
                }
            }
        }

        #endregion Privates

        #region Overrides

        /// <summary>
        /// Освобождение очищение ресурсов
        /// </summary>
        public void Dispose()
        {
            try
            {
                // If ContinueProcess has already disposed the source, Cancel throws
                // ObjectDisposedException, which is caught and logged here.
                _cancellationTokenSource.Cancel();
            }
            catch(Exception ex)
            {
                _logger.Warn(ex, @"Ошибка отмены запуска обновления");
            }
        }

        #endregion Overrides

        static UpdateManager()
        {
            // Appended when the token is empty, giving a request whose returned link may end in
            // "?" and is then rejected by CheckHaveUpdate.
            ControlApiCommand = @"?";
            DownloadApiCommand = @"v3/download/";
        }

        private bool IsCanceled()
        {
            // Throws if the source has already been disposed by ContinueProcess.
            return _cancellationTokenSource.IsCancellationRequested;
        }
        
        private void ContinueProcess(Task obj)
        {
            // Runs as the continuation of the cleanup task, whether that task completed, faulted
            // or was cancelled.
            if(_cancellationTokenSource == null)
                return;
            _cancellationTokenSource.Dispose();
        }
    }
}
