using System.IO;
using Melmebex.Core.Helpers;

namespace Melmebex.BusinessLogic.BusinessLogic
{
    public partial class UpdateManager
    {
        /// <summary>
        /// Удаление старых файлов обновлений, кроме последнего загруженного
        /// </summary>
        private void CleanOldUpdateFiles()
        {
            if (IsCanceled())
                return;

            CheckExistOldUpdateFiles(Path.Combine(Path.GetTempPath(), AppInfo.TempFolderName), false);
        }
    }
}
