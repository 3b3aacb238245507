/*
 * Second wizard page. Downloads each missing package, a zip archive, from its source's server
 * folder into the temp folder and extracts it to Packages\<package>, where Uninstall.exe
 * /clear_tmp promotes it into the install folder when the window closes.
 */
namespace Update
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Windows.Controls;
    using Helper;

    public partial class UpdtControl2 : UserControl
    {
        public UpdtControl2()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each item is "source|line". Once every package is staged, the server list becomes the
        /// local _repository.list; any failure is logged and returns false.
        /// </summary>
        public bool PerformUpdate(MainWindow window, string appDir, List<string> items)
        {
            try
            {
                var packagesDir = Path.Combine(window.TmpDir, "Packages");
                Directory.CreateDirectory(packagesDir);
                this.pbProgress.Maximum = items.Count;
                using (var client = new WebClient())
                {
                    for (var i = 0; i < items.Count; i++)
                    {
                        var item = items[i].Split(new[] { '|' }, 2);
                        this.lblPackage.Content = item[1];
                        this.pbProgress.Value = i;
                        window.DoEvents();

                        var archive = Path.Combine(window.TmpDir, Path.GetFileName(item[1]));
                        client.DownloadFile(window.RepoUrl[item[0]] + "/" + item[1], archive);
                        ZipFile.ExtractToDirectory(archive, Path.Combine(packagesDir, Path.GetFileNameWithoutExtension(item[1])));
                    }
                }
                this.pbProgress.Value = items.Count;
                File.WriteAllLines(Path.Combine(appDir, InstallHelper.RespositoryFile), window.ServerRepoList);
                return true;
            }
            catch (Exception ex)
            {
                var loggerUtility = new LoggerUtility(appDir, "update");
                loggerUtility.Log(ex.Message);
                loggerUtility.Log(ex.StackTrace);
                return false;
            }
        }
    }
}
