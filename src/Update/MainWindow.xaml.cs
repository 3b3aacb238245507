/*
 * Runs the update wizard. The constructor reads the mode from the command line and skips an
 * automatic run already done today. It then loads the local package list and asks the first page
 * control for the server list and version. NextStep compares the server list with the local one
 * and hands each missing entry, tagged with its source, to the second page control. On success it
 * records the new version and clears uninstall entries. Every close launches Uninstall.exe to
 * clear the temp folder, and in automatic mode each step is queued on the dispatcher while the
 * window stays hidden.
 */
namespace Update
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using Helper;

     
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only when the install directory is known, so it stays null otherwise.
        /// </summary>
        private LoggerUtility _loggerUtility;

        public string AppDir { get; set; }
        public bool AutoUpdate { get; set; }
        public bool IsRestarted { get; set; }
        public Dictionary<string, string> RepoUrl { get; set; }
        public string TmpDir { get; set; }
        /// <summary>
        /// Raw server lines, where a "#name#" line sets the source for the lines that follow it.
        /// </summary>
        public string[] ServerRepoList { get; set; }
        /// <summary>
        /// Trimmed lines of _repository.list; a server line counts as missing unless it matches one
        /// of these exactly.
        /// </summary>
        public List<string> LocalRepoList { get; set; }

        public MainWindow()
        {
            InitializeComponent();

            DoEvents();
            this.RepoUrl = new Dictionary<string, string>();
            string[] cmdArgs = Environment.GetCommandLineArgs();
            // Only the first argument is read, so "/auto" or "/restart" must come first; a restart
            // also turns on automatic mode below.
            this.AutoUpdate = cmdArgs != null && cmdArgs.Length > 1 && cmdArgs[1] == "/auto";
            this.IsRestarted = cmdArgs != null && cmdArgs.Length > 1 && cmdArgs[1] == "/restart";
            if (IsRestarted)
            {
                this.AutoUpdate = true;
            }

            if (this.AutoUpdate)
            {
                // Moves the window fully off-screen so an automatic run does not flash it before
                // Hide is called.
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                this.Top = -this.Height;
                this.Left = -this.Width;
            }
            DoEvents();
            this.TmpDir = Path.Combine(Path.GetTempPath(), InstallHelper.TmpDir);
            this.LocalRepoList = new List<string>();

            this.AppDir = InstallHelper.GetInstalledDirectory();

            // Holds the date of the last check in the current culture's short date format, which
            // both the comparison below and the later write use.
            var checkDateFile = Path.Combine(this.AppDir, "update_date.txt");
            var doUpdate = true;
            if (this.AutoUpdate && File.Exists(checkDateFile))
            {
                var currDate = File.ReadAllLines(checkDateFile);
                if (currDate != null && currDate.Count() > 0)
                {
                    if (currDate[0] == DateTime.Now.ToShortDateString())
                    {
                        doUpdate = false;
                        // The close is queued at Background priority rather than called here, so
                        // it runs after the constructor has returned.
                        Application.Current.Dispatcher.BeginInvoke(
                         System.Windows.Threading.DispatcherPriority.Background,
                         new Action(() =>
                         {
                             this.Close();
                         }));
                    }
                }
            }

            if (doUpdate)
            {
                this.LocalRepoList = new List<string>();
                if (!string.IsNullOrEmpty(this.AppDir))
                {
                    this._loggerUtility = new LoggerUtility(this.AppDir, "update");
                    foreach (string arg in cmdArgs)
                    {
                        _loggerUtility.Log("Args -> " + arg);
                    }

                    var repoList = Path.Combine(this.AppDir, InstallHelper.RespositoryFile);
                    if (File.Exists(repoList))
                    {
                        foreach (string repo in File.ReadAllLines(repoList))
                        {
                            this.LocalRepoList.Add(repo.Trim());
                        }
                    }
                }

                this.updtControl1.Init(this);

                this.DoEvents();
                this.ServerRepoList = this.updtControl1.GetServerRepoList();
                var control1Loaded = this.updtControl1.SetServerVersion();
                // Next is enabled only when the server version was loaded.
                this.btnNext.IsEnabled = control1Loaded;
                this.DoEvents();
                // Written before any update runs and even when loading failed, so an automatic run
                // that fails is not retried until the date changes.
                File.WriteAllText(checkDateFile, DateTime.Now.ToShortDateString());
                if (this.AutoUpdate)
                {
                    // Stays hidden in automatic mode; the queued NextStep or Close runs once the
                    // dispatcher is idle.
                    this.Hide();
                    if (control1Loaded)
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() =>
                            {
                                this.NextStep();
                            }));
                    }
                    else
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() =>
                            {
                                this.Close();
                            }));
                    }
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Blocks until the dispatcher reaches Background priority, so pending rendering and input
        /// queued at higher priorities are processed first; the constructor uses it to keep the
        /// window painted between slow steps.
        /// </summary>
        public void DoEvents()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(delegate { }));
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            this.NextStep();
        }

        private void NextStep()
        {
            this.updtControl1.Visibility = Visibility.Hidden;
            this.updtControl2.Visibility = Visibility.Visible;

            this.lblHeader.Content = "Updating FennotraTSScan";
            this.btnNext.IsEnabled = false;
            // Source tag for lines before any "#name#" header, and for a header with no word
            // characters.
            var source = "JTSScan";
            var missingItems = new List<string>();
            // Example: for server lines "#Core#", "pkgA", "pkgB" and "Core Version: 2", with
            // "pkgA" in the local list, missingItems ends up as ["Core|pkgB"]; lines containing
            // "Version:" are never queued.
            foreach (var line in this.ServerRepoList)
            {
                if (line.StartsWith("#"))
                {
                    source = UpdtControl1.SourceOf(line);
                }
                else
                {
                    if (!this.LocalRepoList.Contains(line))
                    {
                        if (!line.Contains("Version:"))
                        {
                            missingItems.Add(source + "|" + line);
                        }
                    }
                }
            }

            var result = true;
            // The update call is skipped when RepoUrl is empty or nothing is missing, which leaves
            // result true so the success path still records the version.
            if (this.RepoUrl.Any() && missingItems.Any())
            {
                result = this.updtControl2.PerformUpdate(this, this.AppDir, missingItems);
            }

            this.updtControl2.Visibility = Visibility.Hidden;
            this.updtControl1.Visibility = Visibility.Visible;
            this.lblHeader.Content = "Click Finish to exit the FennotraTSScan Update Wizard";
            if (result)
            {
                this.updtControl1.lblText1.Content = "Click Finish to exit the FennotraTSScan Update Wizard.";
                this.updtControl1.lblText2.Content = "";
                this.updtControl1.lblText3.Content = "";
                string verKey = "JTSScan Version:";

                // Re-reads the local list after the update step and takes the text after the key,
                // trimmed: for the key followed by " 3.1", ver is "3.1".
                string ver = File.ReadAllLines(Path.Combine(this.AppDir, InstallHelper.RespositoryFile)).FirstOrDefault(line => line.StartsWith(verKey)).Substring(verKey.Length).Trim();

                // Deletes all uninstall entries before writing the new version through the same
                // helper.
                var u = new UpdateUninstall(this.AppDir);
                u.DeleteAllUninstalls();
                u.UpdateVersion(ver);
            }
            else
            {
                this.updtControl1.lblText1.Content = "Click Finish to exit the FennotraTSScan Setup Wizard.";
                this.updtControl1.lblText2.Content = "Update was not successful.";
                this.updtControl1.lblText3.Content = " Please see log in installation folder and/or try update again.";
            }

            this.btnClose.Content = "Finish";
            this.btnNext.Visibility = Visibility.Hidden;

            // In automatic mode the window closes itself once the result is set, which fires
            // Window_Closing.
            if (this.AutoUpdate)
            {
                Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() =>
                            {
                                this.Close();
                            }));
            }
        }

        /// <summary>
        /// Runs on every close, including the same-day early exit and a close from Cancel or
        /// Finish.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var uninstallExe = Path.Combine(this.AppDir, InstallHelper.UninstallerExe);
             
            if (File.Exists(uninstallExe))
            {
                var restart = this.IsRestarted ? "/restart" : "";
                // Quotes the temp folder path so a path with spaces reaches Uninstall.exe as one
                // argument.
                var args = "/clear_tmp \"" + this.TmpDir + "\" " + restart;
                this.StartProcess(uninstallExe, args, this.AppDir);
            }
        }

        /// <summary>
        /// Starts the program hidden and without the shell, then returns at once without waiting
        /// for it or reading its exit code.
        /// </summary>
        private void StartProcess(string cmd, string args, string workingDir)
        {
            var startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = cmd,
                WorkingDirectory = workingDir,
                Arguments = args
            };
            var backgroundProcess = new Process() { StartInfo = startInfo };
            backgroundProcess.Start();
            backgroundProcess.Dispose();
        }
    }
}
