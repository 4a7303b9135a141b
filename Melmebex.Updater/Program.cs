namespace Melmebex.Updater
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// The updater's start.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Installs the update and starts the program again, also after a failed update that left the program in place.
        /// </summary>
        /// <param name="args">
        /// The update file (.zip), the program to update, "1" for a self-update, the waiting time in ms.
        /// </param>
        /// <returns>
        /// The <see cref="eResult"/> as the exit code.
        /// </returns>
        public static int Main(string[] args)
        {
            var result = new Updater(args).RunUpdate();

            // Программа запускается снова и после неудачного обновления, если её файл на месте.
            var isSelfUpdate = args.Length > 2 && args[2].Equals("1", StringComparison.CurrentCultureIgnoreCase);
            var path = args.Length > 1 && args[1].Length > 0 ? Path.GetFullPath(args[1]) : null;
            if (result != eResult.eUpdateInNewInstance && !isSelfUpdate && File.Exists(path))
            {
                Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) });
            }

            return (int)result;
        }
    }
}
