/*
 * Starts Uninstall.exe under Mono as Update.exe or a user starts it, with the stand-ins of stubs/,
 * against a temporary install folder registered as InstallLocation.
 */
using Helper;
using Microsoft.CSharp;
using Microsoft.Win32;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each one gets its own root with an app
    /// folder, a Logs folder, a Desktop folder and a registered entry; tests run one at a time
    /// because they all share the same registry keys under HKEY_CURRENT_USER.
    /// </summary>
    public class UninstallTests : IDisposable
    {
        /// <summary>
        /// The test that runs Uninstall.exe with no arguments uses both keys: the renamed key
        /// carries the app's DisplayName under another key name, and the other key carries an
        /// unrelated DisplayName, so it must survive.
        /// </summary>
        const string RenamedEntry = InstallHelper.UNINSTALL_KEY + @"\{Tests-Renamed}";
        const string OtherEntry = InstallHelper.UNINSTALL_KEY + @"\TestsOtherApp";
        readonly string _root = Path.Combine(Path.GetTempPath(), "uninstall-tests-" + Guid.NewGuid().ToString("N"));
        readonly string _appDir, _tmpDir;

        public UninstallTests()
        {
            _appDir = Path.Combine(_root, "app");
            _tmpDir = Path.Combine(_root, "tmp");
            // The Logs folder exists from the start, so the clear_tmp tests can put dated logs in
            // it.
            Directory.CreateDirectory(Path.Combine(_appDir, InstallHelper.LogsFolder));
            Directory.CreateDirectory(Path.Combine(_root, "Desktop"));
            foreach (var f in new[] { InstallHelper.UninstallerExe, "Helper.dll" })
            {
                // Both files must already sit in the test output folder; Uninstall.exe runs from
                // the app folder next to its Helper.dll.
                File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(_appDir, f));
            }
            SetEntry(InstallHelper.AppUninstallKey, InstallHelper.AppName, _appDir);
        }

        public void Dispose()
        {
            // This list also covers keys that only some tests create; with false, keys that are
            // missing do not throw.
            foreach (var key in new[] { InstallHelper.AppUninstallKey, RenamedEntry, OtherEntry, InstallHelper.TerminalServerKey })
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
            Directory.Delete(_root, true);
        }

        [Fact]
        public void NoArgumentsUninstalls()
        {
            Write(_appDir, "bin/sub/a.dll");
            Write(_appDir, InstallHelper.RespositoryFile);
            SetEntry(RenamedEntry, InstallHelper.AppName);
            SetEntry(OtherEntry, "Other");
            SetEntry(InstallHelper.TerminalServerKey, InstallHelper.AppName);

            Run();

            var uninstaller = Path.Combine(_appDir, InstallHelper.UninstallerExe);
            // Right after the process exits, only the uninstaller itself is left, so subfolders,
            // the repository file and the registry entries are already gone; the executable is
            // removed later, so the test polls for that.
            Assert.Equal(new[] { uninstaller }, Directory.GetFileSystemEntries(_appDir));
            Assert.False(Exists(InstallHelper.AppUninstallKey));
            Assert.False(Exists(RenamedEntry));
            Assert.True(Exists(OtherEntry));
            Assert.False(Exists(InstallHelper.TerminalServerKey));
            Assert.True(WaitFor(() => !File.Exists(uninstaller)));
        }

        [Fact]
        public void ClearTmpPromotesStagedPackagesAndPrunes()
        {
            var package = Path.Combine(_tmpDir, "Packages", "Core");
            Write(package, "data/new.txt");
            Write(package, "a.dll", "new");
            Write(_appDir, "data/old.txt");
            Write(_appDir, "a.dll", "old");
            Write(_appDir, "extra.txt");
            Directory.CreateDirectory(Path.Combine(_appDir, "empty", "inner"));
            // The log is dated one month and one day back in yyyyMMdd form, so it is just past a
            // one-month window, while today's log stays inside it.
            var oldLog = Write(_appDir, "Logs/" + DateTime.Now.AddMonths(-1).AddDays(-1).ToString("yyyyMMdd") + ".update.log");
            var todayLog = Write(_appDir, "Logs/" + DateTime.Now.ToString("yyyyMMdd") + ".update.log");
            // The list names data/new.txt with the platform separator, so it matches the paths on
            // disk; the scanner entry is listed but never written, which the test with no scanner
            // entry shows is what allows pruning.
            Write(_appDir, InstallHelper.RepoFileList, string.Join("\n", "Uninstall.exe", "Helper.dll", "a.dll", Path.Combine("data", "new.txt"), "bin/jb_scanner_tw32.exe"));

            Run("/clear_tmp", _tmpDir);

            // new.txt arrives while old.txt vanishes, so the staged data folder replaces the
            // installed one rather than merging into it.
            Assert.True(File.Exists(Path.Combine(_appDir, "data", "new.txt")));
            Assert.False(File.Exists(Path.Combine(_appDir, "data", "old.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_appDir, "a.dll")));
            Assert.False(Directory.Exists(_tmpDir));
            Assert.False(File.Exists(Path.Combine(_appDir, "extra.txt")));
            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(todayLog));
            Assert.False(Directory.Exists(Path.Combine(_appDir, "empty")));
        }

        [Fact]
        public void ClearTmpKeepsTheInstalledFolderWhenTheStagedOneCannotBeMoved()
        {
            // /dev/shm is another volume than the temp folder, so the folder cannot be moved.
            var tmpDir = Path.Combine("/dev/shm", Path.GetFileName(_root));
            // The staged package is written outside the temp volume; the old file must survive,
            // and the process still has to exit with 0.
            Write(Path.Combine(tmpDir, "Packages", "Core"), "data/new.txt");
            var old = Write(_appDir, "data/old.txt");

            Run("/clear_tmp", tmpDir);

            Assert.True(File.Exists(old));
        }

        [Fact]
        public void ClearTmpPrunesNothingWhenTheListLacksTheScanner()
        {
            // An empty Packages folder stages nothing, and without the scanner entry even a log
            // from 2000 and a file missing from the list are kept.
            Directory.CreateDirectory(Path.Combine(_tmpDir, "Packages"));
            var extra = Write(_appDir, "extra.txt");
            var oldLog = Write(_appDir, "Logs/20000101.update.log");
            Write(_appDir, InstallHelper.RepoFileList, "Uninstall.exe");

            Run("/clear_tmp", _tmpDir);

            Assert.True(File.Exists(extra));
            Assert.True(File.Exists(oldLog));
        }

        [Fact]
        public void ClearTmpRestartsAnUpdaterOfAnotherVersion()
        {
            var started = WriteUpdater();

            Run("/clear_tmp", _tmpDir);

            Assert.True(WaitFor(() => File.Exists(started) && File.ReadAllText(started) == "/restart"));
        }

        [Fact]
        public void ClearTmpDoesNotRestartWhenRestarted()
        {
            var started = WriteUpdater();

            Run("/clear_tmp", _tmpDir, "/restart");

            // Two seconds gives an updater that was started wrongly time to write its file before
            // the check for its absence.
            Thread.Sleep(2000);
            Assert.False(File.Exists(started));
        }

        /// <summary>
        /// An Update.exe of file version 2.0.0.0 beside Uninstall.exe (1.0.0.0), that writes its
        /// arguments to the returned file when started; also stages an empty Packages folder.
        /// </summary>
        string WriteUpdater()
        {
            // The empty Packages folder lets /clear_tmp run with nothing to promote.
            Directory.CreateDirectory(Path.Combine(_tmpDir, "Packages"));
            var started = Path.Combine(_appDir, "started.txt");
            // CodeDom compiles an executable whose only job is to write its arguments, joined by
            // spaces, to the started file.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(_appDir, InstallHelper.UpdateExe) },
                "[assembly: System.Reflection.AssemblyFileVersion(\"2.0.0.0\")] class U { static void Main(string[] a) { " +
                "System.IO.File.WriteAllText(@\"" + started + "\", string.Join(\" \", a)); } }");
            Assert.False(result.Errors.HasErrors);
            return started;
        }

        void Run(params string[] args)
        {
            var stubs = AppContext.BaseDirectory;
            // The search for the stubs folder walks up one directory at a time from the test
            // output folder.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            }
            stubs = Path.Combine(stubs, "stubs");
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(_appDir, InstallHelper.UninstallerExe) + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false
            };
            // LD_PRELOAD loads the library into the mono process, and putting stubs first on PATH
            // makes executables there win over system ones.
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(stubs, "libkernel32.so");
            info.EnvironmentVariables["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // XDG_DESKTOP_DIR points the desktop at the test's own Desktop folder.
            info.EnvironmentVariables["XDG_DESKTOP_DIR"] = Path.Combine(_root, "Desktop");
            using (var p = Process.Start(info))
            {
                // A run must finish within 60 seconds and exit with 0, or the test fails right
                // here.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>
        /// The name may contain '/' subfolders, whose folders are created first; the full path is
        /// returned for later asserts, and the text defaults to "x".
        /// </summary>
        static string Write(string dir, string name, string text = "x")
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// CreateSubKey opens the key if it already exists; InstallLocation is set only when a
        /// location is given.
        /// </summary>
        static void SetEntry(string key, string displayName, string location = null)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("DisplayName", displayName);
                if (location != null)
                {
                    k.SetValue("InstallLocation", location);
                }
            }
        }

        static bool Exists(string key)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(key))
            {
                return k != null;
            }
        }

        static bool WaitFor(Func<bool> condition)
        {
            // This polls up to 100 times at 100 ms, about 10 seconds, then checks once more so the
            // result reflects the latest state.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
