using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Melmebex.Core.Helpers;
using Xunit;

namespace Melmebex.Tests.Updater
{
    /// <summary>
    /// Программа обновления так, как её запускает бизнес-логика: mono Melmebex.Updater.exe "zip" "exe программы",
    /// на папке программы, сделанной для прогона
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private const int eSuccess = 0, eErrorFileNotFound = 1, eFatalFileExistenceConflict = 3, eFatalUnknownConflict = 6, eErrorRunningFile = 9;

        private readonly string _root = Path.Combine(Path.GetTempPath(), "melmebex-updater-" + Guid.NewGuid().ToString("N"));
        private readonly string _app, _updater, _new, _zip;

        public UpdaterTests()
        {
            _app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
            _new = Directory.CreateDirectory(Path.Combine(_root, "new")).FullName;
            _updater = Path.Combine(_root, "Updater");
            _zip = Path.Combine(_root, "update.zip");
            CopyUpdater(_updater);

            WriteProgram(Path.Combine(_app, "App.exe"), "started.txt", "1", 0);
            File.WriteAllText(Path.Combine(_app, "data.txt"), "old");
            File.WriteAllText(Path.Combine(_app, "keep.txt"), "keep");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Копия Updater, который сборка бизнес-логики кладёт туда, куда указывает Consts.UPDATER_RELATIVE_PATH
        /// </summary>
        private static void CopyUpdater(string target)
        {
            var build = Path.GetDirectoryName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Consts.UPDATER_RELATIVE_PATH));
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }

        /// <summary>
        /// Маленькая программа .NET: дописывает текст в файл рабочей папки и завершается с заданным кодом
        /// </summary>
        internal static void WriteProgram(string path, string file, string text, int exitCode)
        {
            var name = new AssemblyName(Path.GetFileNameWithoutExtension(path));
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Path.GetDirectoryName(path));
            var module = assembly.DefineDynamicModule(name.Name, Path.GetFileName(path));
            var type = module.DefineType("Program", TypeAttributes.Public);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(int), Type.EmptyTypes);
            var il = main.GetILGenerator();
            il.Emit(OpCodes.Ldstr, file);
            il.Emit(OpCodes.Ldstr, text);
            il.Emit(OpCodes.Call, typeof(File).GetMethod(nameof(File.AppendAllText), new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ldc_I4, exitCode);
            il.Emit(OpCodes.Ret);
            type.CreateType();
            assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            assembly.Save(Path.GetFileName(path));
        }

        private void Zip()
        {
            using (var zip = new Ionic.Zip.ZipFile())
            {
                zip.AddDirectory(_new);
                zip.Save(_zip);
            }
        }

        private int RunUpdaterFrom(string updater, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + updater + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = _app,
            };
            info.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(_root, "tmp")).FullName;
            using (var process = Process.Start(info))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        private int RunUpdater(params string[] args) => RunUpdaterFrom(Path.Combine(_updater, "Melmebex.Updater.exe"), args);

        private string Read(string file) => File.ReadAllText(Path.Combine(_app, file));

        /// <summary>Ждать, пока программа запишет файл (он может уже быть, но ещё пустым)</summary>
        private bool WaitFor(string file)
        {
            bool Written() => File.Exists(Path.Combine(_app, file)) && new FileInfo(Path.Combine(_app, file)).Length > 0;
            for (var i = 0; i < 100 && !Written(); i++)
                Thread.Sleep(100);
            return Written();
        }

        [Fact]
        public void Update_ReplacesFilesBacksUpRunsInstallerOnceAndStartsProgramAgain()
        {
            WriteProgram(Path.Combine(_new, "App.exe"), "started.txt", "2", 0);
            File.WriteAllText(Path.Combine(_new, "data.txt"), "new");
            Directory.CreateDirectory(Path.Combine(_new, "sub"));
            File.WriteAllText(Path.Combine(_new, "sub", "added.txt"), "added");
            Directory.CreateDirectory(Path.Combine(_new, "PMBAK.msi"));
            WriteProgram(Path.Combine(_new, "PMBAK.msi", "setup.exe"), "installer.txt", "run;", 0);
            Zip();

            Assert.Equal(eSuccess, RunUpdater(_zip, Path.Combine(_app, "App.exe")));

            Assert.Equal("new", Read("data.txt"));
            Assert.Equal("added", Read(Path.Combine("sub", "added.txt")));
            Assert.Equal("keep", Read("keep.txt"));
            Assert.Equal("run;", Read("installer.txt"));
            Assert.False(File.Exists(_zip));
            Assert.True(WaitFor("started.txt"));
            Assert.Equal("2", Read("started.txt"));
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(_updater, "Logs")).Single());
            Assert.Contains("Start to backup; target folder: '" + Path.Combine(_root, "tmp", "Updater", "Backup", "Backup_App_"), log);
        }

        [Fact]
        public void FailingInstaller_RestoresBackupReturnsErrorAndStartsProgramAgain()
        {
            File.WriteAllText(Path.Combine(_new, "data.txt"), "new");
            Directory.CreateDirectory(Path.Combine(_new, "PMBAK.msi"));
            WriteProgram(Path.Combine(_new, "PMBAK.msi", "setup.exe"), "data.txt", " broken", 3);
            Zip();

            // Updater в папке программы (Updater/), как его запускает бизнес-логика
            var updater = Path.Combine(_app, "Updater");
            CopyUpdater(updater);
            Assert.Equal(eErrorRunningFile, RunUpdaterFrom(Path.Combine(updater, "Melmebex.Updater.exe"), _zip, Path.Combine(_app, "App.exe")));

            Assert.Equal("old", Read("data.txt"));
            Assert.True(WaitFor("started.txt"));
            Assert.Equal("1", Read("started.txt"));
        }

        [Fact]
        public void MissingZipOrProgram_ReturnsTheirErrors()
        {
            File.WriteAllText(Path.Combine(_new, "data.txt"), "new");
            Zip();

            Assert.Equal(eErrorFileNotFound, RunUpdater(Path.Combine(_root, "none.zip"), Path.Combine(_app, "App.exe")));
            Assert.Equal(eFatalFileExistenceConflict, RunUpdater(_zip, Path.Combine(_app, "None.exe")));
            Assert.Equal("old", Read("data.txt"));
        }

        [Fact]
        public void HungProgram_IsNotTakenForClosed()
        {
            File.Copy("/bin/sleep", Path.Combine(_app, "App"));
            File.WriteAllText(Path.Combine(_new, "data.txt"), "new");
            Zip();

            // Программа не отвечает на просьбу закрыться
            using (var program = Process.Start(new ProcessStartInfo("sh", "-c \"trap '' TERM; exec ./App 60\"") { WorkingDirectory = _app, UseShellExecute = false }))
            {
                try
                {
                    Assert.Equal(eFatalUnknownConflict, RunUpdater(_zip, Path.Combine(_app, "App")));
                    Assert.Equal("old", Read("data.txt"));
                }
                finally
                {
                    program.Kill();
                }
            }
        }

        [Fact]
        public void SelfUpdateCopy_InstallsIntoProgramFolderWithoutRestart()
        {
            var installed = Path.Combine(_app, "Updater");
            var copy = Path.Combine(_root, "Temp", "Copy1");
            CopyUpdater(installed);
            CopyUpdater(copy);
            Directory.CreateDirectory(Path.Combine(_new, "RD"));
            File.WriteAllText(Path.Combine(_new, "RD", "updater.txt"), "updater");
            File.WriteAllText(Path.Combine(_new, "data.txt"), "new");
            Zip();

            Assert.Equal(eSuccess, RunUpdaterFrom(Path.Combine(copy, "Melmebex.Updater.exe"), _zip, Path.Combine(installed, "Melmebex.Updater.exe"), "1"));

            Assert.Equal("new", Read("data.txt"));
            Assert.Equal("updater", Read(Path.Combine("RD", "updater.txt")));
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(_app, "started.txt")));
        }
    }
}
