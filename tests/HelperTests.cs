/*
 * Calls the helper library in process: the uninstall entry that UpdateVersion writes and the
 * install folder that GetInstalledDirectory reads from it.
 */
using Helper;
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test writes keys under HKEY_CURRENT_USER and files into a folder with a fresh GUID
    /// name, and Dispose removes both, so neither test sees what the other one left behind.
    /// </summary>
    public class HelperTests : IDisposable
    {
        readonly string _appDir = Path.Combine(Path.GetTempPath(), "helper-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Passing false makes the deletion a no-op when the key is absent, as it is after the
            // fallback test.
            Registry.CurrentUser.DeleteSubKeyTree(InstallHelper.AppUninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(InstallHelper.TerminalServerKey, false);
            if (Directory.Exists(_appDir))
            {
                Directory.Delete(_appDir, true);
            }
        }

        [Fact]
        public void UpdateVersionWritesTheEntryThatGivesTheInstalledDirectory()
        {
            Directory.CreateDirectory(Path.Combine(_appDir, "sub"));
            // Two 1600-byte files, one of them in a subfolder, add up to 3200 bytes; the expected
            // EstimatedSize of 3 shows that files in subfolders are counted.
            File.WriteAllBytes(Path.Combine(_appDir, "a.dll"), new byte[1600]);
            File.WriteAllBytes(Path.Combine(_appDir, "sub", "b.dll"), new byte[1600]);

            new UpdateUninstall(_appDir).UpdateVersion("3.1");

            using (var key = Registry.CurrentUser.OpenSubKey(InstallHelper.AppUninstallKey))
            {
                Assert.Equal("3.1", key.GetValue("DisplayVersion"));
                Assert.Equal(InstallHelper.AppName, key.GetValue("DisplayName"));
                Assert.Equal(3, key.GetValue("EstimatedSize"));
                Assert.Equal(_appDir, key.GetValue("InstallLocation"));
            }
            using (var key = Registry.CurrentUser.OpenSubKey(InstallHelper.TerminalServerKey))
            {
                Assert.Equal(Path.Combine(_appDir, InstallHelper.AppExe), key.GetValue("Name"));
            }
            // The round trip checks that the folder passed to UpdateVersion comes back unchanged
            // from the registry.
            Assert.Equal(_appDir, InstallHelper.GetInstalledDirectory());
        }

        [Fact]
        public void GetInstalledDirectoryFallsBackWithoutTheEntry()
        {
            // Deleting the entry first makes the result independent of any entry already present
            // under the current user.
            Registry.CurrentUser.DeleteSubKeyTree(InstallHelper.AppUninstallKey, false);

            var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fennotra Software", "FennotraTSScan");
            Assert.Equal(expected, InstallHelper.GetInstalledDirectory());
        }
    }
}
