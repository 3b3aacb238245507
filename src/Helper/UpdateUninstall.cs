/*
 * Manages the current user's uninstall registration and a terminal server client add-in key for
 * the application. Removal finds every uninstall subkey whose DisplayName equals AppName and
 * deletes it, then deletes the add-in key and ignores any failure. UpdateVersion creates or
 * refreshes the uninstall entry, with a size computed from the install folder, and points the
 * add-in key at the main library.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Helper
{
    public class UpdateUninstall
    {
        string _appDir;
        /// <summary>
        /// appDir is needed only by UpdateVersion, for the size and the stored paths.
        /// </summary>
        public UpdateUninstall(string appDir)
        {
            _appDir = appDir;
        }

        public void DeleteAllUninstalls()
        {
            var curUser = Registry.CurrentUser;
            // Unlike the add-in delete below, errors while deleting uninstall entries propagate to
            // the caller.
            DeleteUninstall(curUser);
            try
            {
                // Delete Terminal Server Client's Default JTCH01 Addin. 
                curUser.DeleteSubKey(InstallHelper.TerminalServerKey);
            }
            catch (Exception)
            {
            }
        }

        void DeleteUninstall(RegistryKey hRootKey)
        {
            var keys = GetKeysToDelete(hRootKey);
            foreach (var k in keys)
            {
                hRootKey.DeleteSubKeyTree(k);
            }
        }

        /// <summary>
        /// Matches on DisplayName rather than the subkey name, so entries under any name are found;
        /// returns full paths relative to hKey, empty when nothing matches.
        /// </summary>
        List<string> GetKeysToDelete(RegistryKey hKey)
        {
            var res = new List<string>();
            if (hKey != null)
            {
                var uninstallsKey = hKey.OpenSubKey(InstallHelper.UNINSTALL_KEY);
                if (uninstallsKey != null)
                {
                    // iterate all uninstall info
                    foreach (var s in uninstallsKey.GetSubKeyNames())
                    {
                        // whether this uninstall is for this application
                        var registryKey = hKey.OpenSubKey(InstallHelper.UNINSTALL_KEY + "\\" + s);
                        if (registryKey != null)
                        {
                            // A missing DisplayName reads as an empty string and never matches.
                            var val = registryKey.GetValue("DisplayName", "").ToString();
                            if (val == InstallHelper.AppName)
                            {
                                res.Add(InstallHelper.UNINSTALL_KEY + "\\" + s);
                            }
                            registryKey.Close();
                        }
                    }
                    uninstallsKey.Close();
                }
            }

            return res;
        }

        /// <summary>
        /// Only DisplayVersion and EstimatedSize change when the entry already exists; the other
        /// values are written only at creation.
        /// </summary>
        public void UpdateVersion(string version)
        {
            // Size in whole kilobytes, e.g. 5,242,880 bytes across the tree give 5120.
            long du = DirSize(new DirectoryInfo(_appDir)) / 1024;

            var key = Registry.CurrentUser.OpenSubKey(InstallHelper.AppUninstallKey, true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(InstallHelper.AppUninstallKey);
                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                key.SetValue("DisplayName", InstallHelper.AppName, RegistryValueKind.String);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
                key.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
                key.SetValue("ModifyPath", "\"" + Path.Combine(_appDir, InstallHelper.UpdateExe) + "\"", RegistryValueKind.String);
                key.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
                key.SetValue("UninstallString", "\"" + Path.Combine(_appDir, InstallHelper.UninstallerExe) + "\"", RegistryValueKind.String);
                key.SetValue("EstimatedSize", du, RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                key.SetValue("EstimatedSize", du, RegistryValueKind.DWord);
            }
            key.Close();

            // Description is set only on creation, while Name is rewritten every time to point at
            // the library in the current install folder.
            var tskey = Registry.CurrentUser.OpenSubKey(InstallHelper.TerminalServerKey, true);
            if (tskey == null)
            {
                tskey = Registry.CurrentUser.CreateSubKey(InstallHelper.TerminalServerKey);
                tskey.SetValue("Description", InstallHelper.AppName, RegistryValueKind.String);
            }
            tskey.SetValue("Name", Path.Combine(_appDir, InstallHelper.AppExe), RegistryValueKind.String);
            tskey.Close();
        }

        /// <summary>
        /// Recursive byte total of every file in the folder and all its subfolders.
        /// </summary>
        private static long DirSize(DirectoryInfo df)
        {
            return df.GetFiles().Sum(fi => fi.Length) +
                   df.GetDirectories().Sum(di => DirSize(di));
        }
    }
}
