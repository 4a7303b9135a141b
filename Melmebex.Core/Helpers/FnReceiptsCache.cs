using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Melmebex.Core.Models.Devices.FiscalRegister;

namespace Melmebex.Core.Helpers
{
    /// <summary>
    /// Keeps successful sale results in memory and in a JSON file, and prunes the old ones on a
    /// background loop until Dispose is called.
    /// </summary>
    public class FnReceiptsCache : IDisposable
    {
        private readonly int _removeCacheEveryMs = 5000;

        /// <summary>
        /// старше скольки дней уже нет смысла хранить фискальные документы
        /// </summary>
        private readonly int _onlyReceiptsNoOlderThanDays = 1;
        
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private CancellationTokenSource _cancelTokenSource;

        public List<SaleResult> Receipts { get; private set; } = new List<SaleResult>();

        /// <summary>
        /// Set only by ReadFnDocsFromFile, and SaveFnDocsToFile writes to this path, so the read in
        /// the constructor has to run before any save.
        /// </summary>
        private string _fileName;
        /// <summary>
        /// Guards Receipts and the file read and write; each public method takes it on its own.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Loading comes first, so the first cleanup pass already prunes the receipts read from the
        /// file.
        /// </summary>
        public FnReceiptsCache()
        {
            ReadFnDocsFromFile();
            StartCleanUpReceiptsCacheInterval();
        }
        
        private void StartCleanUpReceiptsCacheInterval()
        {
            _cancelTokenSource = new CancellationTokenSource();
            // Each pass cleans up and then waits up to _removeCacheEveryMs while polling for
            // cancellation; SpinUntil returns true only once cancellation is requested, which ends
            // the loop, and the continuation then disposes the token source.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    CleanupReceiptsCache();

                    var isCanceled = SpinWait.SpinUntil(IsCancelRequested, _removeCacheEveryMs);
                    if (isCanceled)
                        break;
                }

                Logger.Debug(@"Чистка кэша чеков остановлена");

            }, _cancelTokenSource.Token).ContinueWith(DisposeTokenSource);
        }

        private bool IsCancelRequested()
        {
            return _cancelTokenSource.IsCancellationRequested;
        }

        private void DisposeTokenSource(Task task)
        {
            _cancelTokenSource?.Dispose();
        }
        
        private void CleanupReceiptsCache()
        {
            try
            {
                //удаляем старые документы
                int countRemoved;
                // Only the removal holds the lock, and SaveFnDocsToFile takes the lock again for
                // the write, so the file is rewritten only when something was actually removed.
                lock (_sync)
                    countRemoved = Receipts.RemoveAll(ReceiptTimeOlder);
                if (countRemoved > 0)
                {
                    Logger.Debug($"Удалено {countRemoved} чеков из кэша");
                    SaveFnDocsToFile();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Ошибка при очистке кэша чеков");
            }
        }

        private bool ReceiptTimeOlder(SaleResult d)
        {
            // With _onlyReceiptsNoOlderThanDays at 1, a receipt dated 25 hours ago falls before
            // the cutoff and is removed, while one dated 23 hours ago is kept.
            return d.FdDate < DateTime.Now.AddDays(-_onlyReceiptsNoOlderThanDays);
        }

        public void ReadFnDocsFromFile()
        {
            lock (_sync)
            {
                _fileName = "FnDocsCache.json".GetFullPath();
                var fileExists = File.Exists(_fileName);
                if (!fileExists)
                    return;

                try
                {
                    // A file whose content deserializes to null gives an empty list, and a parse
                    // failure also resets the list to empty.
                    Receipts = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SaleResult>>(File.ReadAllText(_fileName))
                                   ?? new List<SaleResult>();
                    Logger.Debug($"Кэш с чеками успешно прочитан из файла. Загружено {Receipts.Count} чеков");
                }
                catch (Exception ex)
                {
                    Receipts = new List<SaleResult>();
                    Logger.Warn(ex, "Ошибка при чтении FnReceiptsCache");
                }
            }
        }

        public void SaveFnDocsToFile()
        {
            lock (_sync)
            {
                try
                {
                    Logger.Debug($"Запись в файл {Receipts.Count} чеков");
                    var json = Receipts.ToJson();
                    File.WriteAllText(_fileName, json);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Ошибка при записи FnDocsCache в файл");
                }
            }
        }

        public void AddDoc(SaleResult result, bool saveCacheImmediately = false)
        {
            lock (_sync)
            {
                // A result is added only if it succeeded and both its CommandId and its FdNumber
                // differ from those of every cached receipt, so a match on either one rejects it.
                if (result.Success
                    && Receipts.All(d => d.CommandId != result.CommandId && d.FdNumber != result.FdNumber))
                {
                    Receipts.Add(result);
                }
            }

            if (saveCacheImmediately)
                SaveFnDocsToFile();
        }

        public void Dispose()
        {
            // This only requests cancellation; the loop notices it during its wait, and the token
            // source is disposed after the loop ends.
            _cancelTokenSource?.Cancel();
        }
    }
}
