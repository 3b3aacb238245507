/*
 * Picks one of two modes from its arguments, working against an install folder read from the
 * registry by InstallHelper. With "/clear_tmp" and a temp folder path, it promotes each staged
 * package's folders and files over the installed copies, grants the current user access, deletes
 * the temp folder and prunes files missing from the repository list along with old logs. It then
 * may launch Update.exe again when its version differs from this executable's. Any other
 * invocation deletes the installed content, schedules deletion of this executable and removes the
 * registry entries. Both modes end by removing empty subfolders of the install folder.
 */
using Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Uninstall
{
    /// <summary>
    /// Every step logs its own exceptions through _loggerUtility and carries on, so one locked or
    /// missing item never stops the rest of the run.
    /// </summary>
    class Program
    {
        private const int HWND_BROADCAST = 0xffff;
        private const uint WM_SETTINGCHANGE = 0x001A;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam);
        /// <summary>
        /// Kernel call behind the GetShortPathName wrapper below; it returns zero on failure, which
        /// the wrapper treats as a fallback case.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)]string path, [MarshalAs(UnmanagedType.LPTStr)]StringBuilder shortPath, int shortPathLength);

        static List<string> PostUpdateFiles = new List<string> { InstallHelper.UpdateExe, "FileCoder.dll", "autoupdate.bat" };
        static LoggerUtility _loggerUtility;

        static void Main(string[] args)
        {
            // The same folder is the target of both modes and also holds the Logs folder the
            // logger writes into.
            var appDir = InstallHelper.GetInstalledDirectory();
            // Must be created before any Log call, since every later step and catch block logs
            // through it.
            _loggerUtility = new LoggerUtility(appDir, "uninstall");

            // Post-update mode needs at least two arguments: the flag and the temp folder path in
            // args[1]; an optional "/restart" may follow in args[2].
            if (args != null && args.Length > 1 && args[0] == "/clear_tmp")
            {
                bool restartUpdater = false;

                // Versions are read from the folder this executable runs from, which need not be
                // appDir.
                var currentExe = Assembly.GetExecutingAssembly().Location;
                var updateExe = Path.Combine(Path.GetDirectoryName(currentExe), InstallHelper.UpdateExe);
                var uninstallVersion = FileVersionInfo.GetVersionInfo(currentExe).FileVersion;
                if (File.Exists(updateExe))
                {
                    var updateVersion = FileVersionInfo.GetVersionInfo(updateExe).FileVersion;
                    // Any mismatch in FileVersion, not only a newer one, marks the updater for
                    // restart; if Update.exe is absent the flag stays false.
                    restartUpdater = uninstallVersion != updateVersion;
                }
                _loggerUtility.Log($"Restart Updater: {restartUpdater}");

                var appTempDir = args[1];
                _loggerUtility.Log("Clear Tmp started ->[" + appTempDir + "]");

                // Without a Packages folder nothing is moved, cleaned or restarted; only the
                // version check and log lines above have run.
                if (Directory.Exists(Path.Combine(appTempDir, "Packages")))
                {
                    // Expected layout is Packages\<package>\<items>, and only the items inside
                    // each package folder are promoted into appDir.
                    var packageDirs = Directory.GetDirectories(Path.Combine(appTempDir, "Packages"));
                    // Waits about four seconds after listing the packages and before the first
                    // move.
                    Thread.Sleep(4096);

                    foreach (var packDir in packageDirs)
                    {
                        var dirs = Directory.GetDirectories(packDir);

                        foreach (var d in dirs)
                        {
                            try
                            {
                                // Each staged folder replaces the installed folder of the same
                                // name as a whole, so files present only in the old copy are lost.
                                var toDirPath = Path.Combine(appDir, Path.GetFileName(d));
                                var bakDirPath = toDirPath + "_bak";
                                var replaced = Directory.Exists(toDirPath);
                                if (replaced)
                                {
                                    // Directory.Move fails when the target exists, so the old
                                    // folder is moved aside first, and back again when the staged
                                    // folder cannot be moved in, e.g. from another volume.
                                    Directory.Move(toDirPath, bakDirPath);
                                }
                                try
                                {
                                    Directory.Move(d, toDirPath);
                                }
                                catch (Exception)
                                {
                                    if (replaced)
                                    {
                                        Directory.Move(bakDirPath, toDirPath);
                                    }
                                    throw;
                                }
                                if (replaced)
                                {
                                    Directory.Delete(bakDirPath, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }
                        // Files are handled after folders in each package; the copy overwrites the
                        // installed file only once the staged one can be read.
                        var files = Directory.GetFiles(packDir);
                        foreach (var f in files)
                        {
                            var fileName = Path.GetFileName(f);
                            try
                            {
                                var toFilePath = Path.Combine(appDir, fileName);
                                File.Copy(f, toFilePath, true);
                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }
                    }
                    try
                    {
                        // Read and execute for the whole install tree, full control for the Logs
                        // tree and the main library file; all three share one try, so a failure in
                        // an earlier call skips the later ones.
                        GrantDirAccess(appDir, FileSystemRights.ReadAndExecute);
                        GrantDirAccess(Path.Combine(appDir, InstallHelper.LogsFolder), FileSystemRights.FullControl);
                        GrantFileAccess(Path.Combine(appDir, InstallHelper.AppExe), FileSystemRights.FullControl);
                    }
                    catch (Exception ex)
                    {
                        _loggerUtility.Log(ex.Message);
                        _loggerUtility.Log(ex.StackTrace);
                    }

                    // The staging folder is removed only after all packages have been moved out of
                    // it.
                    try
                    {
                        if (Directory.Exists(appTempDir))
                        {
                            Directory.Delete(appTempDir, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        _loggerUtility.Log(ex.Message);
                        _loggerUtility.Log(ex.StackTrace);
                    }

                    try
                    {
                        // The list holds install-relative paths that belong to the install;
                        // anything else found under appDir is a delete candidate.
                        var repofilesPath = Path.Combine(appDir, InstallHelper.RepoFileList);
                        if (File.Exists(repofilesPath))
                        {
                            var filesList = File.ReadAllLines(repofilesPath).ToList();
                            // These names are added to the kept set so they survive the pruning
                            // even though the list does not contain them.
                            filesList.AddRange(new List<string>() { "7zDec.exe", InstallHelper.RespositoryFile, "update_date.txt", "FennotraTSScan_bak.dll", "wia.lock", "wia.disabled" });

                            // Pruning runs only when the list mentions jb_scanner_tw32.exe;
                            // otherwise no file is deleted here.
                            if (filesList.Any(f => f.EndsWith("jb_scanner_tw32.exe")))
                            {
                                var delFiles = new List<string>();
                                var allFiles = Directory.GetFiles(appDir, "*.*", SearchOption.AllDirectories);
                                // Skips appDir and its separator to get relative paths, e.g.
                                // appDir C:\App and C:\App\sub\x.dll give sub\x.dll, the form the
                                // list is matched against.
                                var len = appDir.Length + 1;

                                foreach (var delF in allFiles)
                                {
                                    var fileName = delF.Substring(len);
                                    // Matching is exact and case-sensitive, and everything under
                                    // the Logs folder is left to the date rule below.
                                    if (!fileName.StartsWith(InstallHelper.LogsFolder + Path.DirectorySeparatorChar) && !filesList.Contains(fileName))
                                    {
                                        delFiles.Add(delF);
                                    }
                                }

                                var logsDir = Path.Combine(appDir, InstallHelper.LogsFolder);
                                var logFiles = Directory.GetFiles(logsDir, "*.log");
                                // Log names start with a yyyyMMdd date, so the cutoff is the date
                                // one calendar month before today in the same form.
                                var logDelDate = DateTime.Now.Date.AddMonths(-1).ToString("yyyyMMdd");
                                var compDateTxt = Path.Combine(logsDir, logDelDate + ".");

                                foreach (var lf in logFiles)
                                {
                                    // Case-insensitive string comparison against the path of
                                    // "<cutoff>." in logsDir works as a date test: a log whose date
                                    // prefix sorts before the cutoff is older than one month,
                                    // while the cutoff day's own logs compare greater and are
                                    // kept.
                                    if (String.Compare(lf, compDateTxt, true) < 0)
                                    {
                                        delFiles.Add(lf);
                                    }
                                }

                                foreach (var delF in delFiles)
                                {
                                    try
                                    {
                                        // delF is already a full path, and Path.Combine returns a
                                        // rooted second argument unchanged, so the file itself is
                                        // deleted.
                                        File.Delete(Path.Combine(appDir, delF));
                                    }
                                    catch (Exception ex)
                                    {
                                        _loggerUtility.Log(ex.Message);
                                        _loggerUtility.Log(ex.StackTrace);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _loggerUtility.Log(ex.Message);
                        _loggerUtility.Log(ex.StackTrace);
                    }


                    // A run started with "/restart" never launches the updater again, so the two
                    // programs cannot keep starting each other.
                    if (args.Length > 2 && args[2] == "/restart")
                    {
                        _loggerUtility.Log("Updater has been restarted");
                        restartUpdater = false;// Pass this flag to indicate do not trigger updater 
                    }

                    if (restartUpdater)
                    {
                        _loggerUtility.Log($"Restart updater : {appTempDir} : {restartUpdater}");
                        if (!String.IsNullOrEmpty(appDir))
                        {
                            _loggerUtility.Log("Restart");
                            // Update.exe is launched with "/restart" and appDir as working
                            // directory.
                            StartUpdateExe(appDir);
                        }
                        else
                        {
                            _loggerUtility.Log($"AppDir Not Found, Restart updater : {restartUpdater}");
                        }
                    }

                }

            }
            else
            {
                // Uninstall mode: file removal needs a non-empty, existing appDir, but the
                // registry cleanup below runs even when it does not exist.
                if (!String.IsNullOrEmpty(appDir))
                {
                    if (Directory.Exists(appDir))
                    {
                        // Subfolders are deleted before the top-level files; each failure is
                        // logged and the loop goes on.
                        var dirs = Directory.GetDirectories(appDir);
                        foreach (var d in dirs)
                        {
                            try
                            {
                                Directory.Delete(d, true);
                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }
                        var files = Directory.GetFiles(appDir);
                        foreach (var f in files)
                        {
                            try
                            {
                                // Uninstall.exe is skipped because it is the running process; it
                                // is removed by the delayed shell command below.
                                if (!f.EndsWith(InstallHelper.UninstallerExe))
                                {
                                    File.Delete(f);
                                }
                            }
                            catch (Exception ex)
                            {
                                _loggerUtility.Log(ex.Message);
                                _loggerUtility.Log(ex.StackTrace);
                            }
                        }

                        // The short 8.3 form is used where the volume has one; the path is quoted
                        // because without 8.3 names the long form may hold spaces.
                        var shortPath = GetShortPathName(Path.Combine(appDir, InstallHelper.UninstallerExe));
                        // The ping to the loopback address acts as a delay of a few seconds,
                        // letting this process exit before del removes its executable.
                        var arguments = string.Format("/c \"ping 127.0.0.1 -n 4 > nul & del /s /q \"{0}\"\"", shortPath);
                        // Starting the shell from the desktop folder keeps its working directory
                        // out of the install folder being removed.
                        StartProcess("cmd.exe", arguments, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
					}

                }
                // Delete all uninstall key
                var updateUninstall = new UpdateUninstall(appDir);
                // Runs whether or not the install folder existed, so registry entries are cleared
                // even after a partial removal.
                updateUninstall.DeleteAllUninstalls();
            }

            // Also runs after uninstall, pruning whatever subfolders remain empty below appDir;
            // appDir itself is never deleted here.
            removeEmptyDir(appDir);
        }

        /// <summary>
        /// Returns the 8.3 form of the path, or the unchanged path when the API reports failure,
        /// e.g. for a file that does not exist.
        /// </summary>
        public static string GetShortPathName(string longPath)
        {
            var shortPath = new StringBuilder(longPath.Length + 1);
            if (GetShortPathName(longPath, shortPath, shortPath.Capacity) == 0)
            {
                return longPath;
            }
            return shortPath.ToString();
        }

        /// <summary>
        /// Depth-first, so a folder whose only content is empty subfolders is emptied first and
        /// then removed itself; rootDir itself is kept.
        /// </summary>
        static void removeEmptyDir(string rootDir)
        {
            foreach (string d in Directory.GetDirectories(rootDir))
            {
                removeEmptyDir(d);
                if (Directory.GetFiles(d).Length == 0 && Directory.GetDirectories(d).Length == 0)
                {
                    // Non-recursive delete, done only after checking that no files or subfolders
                    // remain.
                    Directory.Delete(d, false);
                }
            }
        }

        private static void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {
            GrantDirInfoAccess(new DirectoryInfo(fullPath), fsr);
        }

        /// <summary>
        /// Adds an allow rule for the current user to the folder, then repeats explicitly on every
        /// subfolder and file, so the whole tree gets the rights regardless of inheritance.
        /// </summary>
        private static void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // ObjectInherit and ContainerInherit with NoPropagateInherit pass the rule only to
            // direct children; deeper levels get it from the explicit recursion below.
            dSecurity.AddAccessRule(new FileSystemAccessRule(CurrentUserSid(), fsr, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);

            dInfo.GetDirectories().ToList().ForEach(d => GrantDirInfoAccess(d, fsr));
            dInfo.GetFiles().ToList().ForEach(f => GrantFileInfoAccess(f, fsr));
        }

        private static void GrantFileAccess(string fullPath, FileSystemRights fsr)
        {
            GrantFileInfoAccess(new FileInfo(fullPath), fsr);
        }

        /// <summary>
        /// Files take a plain allow rule with no inheritance flags; the file must exist or reading
        /// its ACL throws.
        /// </summary>
        private static void GrantFileInfoAccess(FileInfo fInfo, FileSystemRights fsr)
        {
            FileSecurity fSecurity = fInfo.GetAccessControl();

            fSecurity.AddAccessRule(new FileSystemAccessRule(CurrentUserSid(), fsr, AccessControlType.Allow));
            fInfo.SetAccessControl(fSecurity);
        }

        /// <summary>
        /// SID of the account running this process, used as the grantee of every added rule.
        /// </summary>
        private static SecurityIdentifier CurrentUserSid()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return identity.User;
            }
        }

        /// <summary>
        /// Does nothing when Update.exe is missing from appDir.
        /// </summary>
        private static void StartUpdateExe(string appDir)
        {
            _loggerUtility.Log($"StartUpdateExe : {appDir} : True");
            var updateExePath = Path.Combine(appDir, InstallHelper.UpdateExe);
            if (File.Exists(updateExePath))
            {
                StartProcess(updateExePath, "/restart", appDir);
            }
        }

        /// <summary>
        /// Starts the process hidden without waiting for it, so the caller continues and can exit
        /// while the child runs.
        /// </summary>
        private static void StartProcess(string cmd, string args,string workingDir)
        {
            Process p = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = cmd,
                    WorkingDirectory = workingDir,
                    Arguments = args
                }
            };

            p.Start();
            p.Dispose();
        }

    }
}
