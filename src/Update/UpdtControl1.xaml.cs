/*
 * First wizard page. Loads the package list from the update server, which serves it as
 * "<WEB_API>/_repository.list" and each source's packages under "<WEB_API>/<source>/", and shows
 * the server's and the installed version.
 */
namespace Update
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Windows.Controls;
    using Helper;
    using Update.Properties;

    public partial class UpdtControl1 : UserControl
    {
        private const string VersionKey = "JTSScan Version:";
        private const string DefaultSource = "JTSScan";
        private MainWindow _window;

        public UpdtControl1()
        {
            InitializeComponent();
        }

        public void Init(MainWindow window)
        {
            _window = window;
        }

        /// <summary>
        /// Returns the server list's lines, trimmed and without blank ones, and points RepoUrl at
        /// the server folder of the default source and of each "#name#" source; an empty array,
        /// with RepoUrl left empty, when the list cannot be downloaded.
        /// </summary>
        public string[] GetServerRepoList()
        {
            var webApi = Settings.Default.WEB_API;
            string[] lines;
            try
            {
                using (var client = new WebClient())
                {
                    lines = client.DownloadString(webApi + "/" + InstallHelper.RespositoryFile)
                        .Split('\r', '\n')
                        .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
                }
            }
            catch (Exception)
            {
                return new string[0];
            }

            var sources = lines.Where(line => line.StartsWith("#")).Select(SourceOf);
            foreach (var source in sources.Concat(new[] { DefaultSource }))
            {
                _window.RepoUrl[source] = webApi + "/" + source;
            }
            return lines;
        }

        /// <summary>
        /// Shows the server's and the installed version; false, with the labels saying that the
        /// update list could not be loaded, when the server list holds no version line.
        /// </summary>
        public bool SetServerVersion()
        {
            var serverVersion = FindVersion(_window.ServerRepoList);
            if (serverVersion == null)
            {
                lblText1.Content = "The update list could not be loaded.";
                lblText2.Content = "Please check your connection and try the update again later.";
                lblText3.Content = "";
                return false;
            }
            lblText1.Content = "Server version: " + serverVersion;
            lblText2.Content = "Installed version: " + (FindVersion(_window.LocalRepoList) ?? "none");
            lblText3.Content = "Click Next to update FennotraTSScan.";
            return true;
        }

        /// <summary>
        /// The source that a "#name#" line starts, the default one for a header without a name;
        /// MainWindow tags the packages below the header with it.
        /// </summary>
        internal static string SourceOf(string header)
        {
            var source = Regex.Match(header, @"#(\w+)#").Groups[1].Value;
            return source.Length > 0 ? source : DefaultSource;
        }

        private static string FindVersion(IEnumerable<string> lines)
        {
            return lines.FirstOrDefault(line => line.StartsWith(VersionKey))?.Substring(VersionKey.Length).Trim();
        }
    }
}
