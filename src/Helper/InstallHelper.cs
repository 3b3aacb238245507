/*
 * Shared constants for file names, folder names and registry paths, plus a lookup that resolves
 * the install folder. The folder comes from the InstallLocation value under the current user's
 * uninstall key for AppName. When the key or the value is missing, a fixed folder under the
 * roaming application data folder is used instead.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace Helper
{
    public class InstallHelper
    {
        public const string AppName = "FennotraTSScan";
        public const string FennotraAppDirectory = "FennotraTSScan";
        public const string AppExe = "FennotraTSScan.dll";
        public const string RespositoryFile = "_repository.list";
        public const string UpdateExe = "Update.exe";
        public const string UninstallerExe = "Uninstall.exe";
        public const string TmpDir = "~TSScan~Tmp";
        public const string LogsFolder = "Logs";
        public const string RepoFileList = "_repofiles.list";

        public const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Built at compile time from UNINSTALL_KEY and AppName, so it always points at the entry
        /// named after AppName.
        /// </summary>
        public const string AppUninstallKey = UNINSTALL_KEY + @"\" + AppName;
        public const string TerminalServerKey = @"Software\Microsoft\Terminal Server Client\Default\AddIns\JTCH01";

        public static string GetInstalledDirectory()
        {
            // Opens the key writable only to read it; the null-conditional yields null when the
            // key does not exist.
            using (var key = Registry.CurrentUser.OpenSubKey(AppUninstallKey, true))
            {
                var dir = (string)key?.GetValue("InstallLocation");
                return dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fennotra Software", FennotraAppDirectory);
            }
        }
    }

}
