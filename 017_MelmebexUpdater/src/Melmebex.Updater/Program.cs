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
        /// Installs the update and starts the program again after a successful update.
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

            var isSelfUpdate = args.Length > 2 && args[2].Equals("1", StringComparison.CurrentCultureIgnoreCase);
            if (result == eResult.eSuccess && !isSelfUpdate)
            {
                var path = Path.GetFullPath(args[1]);
                Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) });
            }

            return (int)result;
        }
    }
}
