/*
 * Appends timestamped lines to a log file under the install folder's Logs subfolder, named from
 * the day the logger was created and a caller-given tag.
 */
using System;
using System.IO;

namespace Helper
{
    public class LoggerUtility
    {
        string _logFile;

        public LoggerUtility(string installationFolder, string fileName)
        {
            // Date is fixed at construction, e.g. tag "uninstall" gives
            // "<yyyyMMdd>.uninstall.log", so a run that crosses midnight keeps writing to one
            // file.
            _logFile = Path.Combine(installationFolder, InstallHelper.LogsFolder, DateTime.Now.Date.ToString("yyyyMMdd") + "." + fileName + ".log");
        }

        public void Log(string txt)
        {
            if (!String.IsNullOrWhiteSpace(_logFile))
            {
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // AppendAllText creates the file if needed but not the Logs folder.
                File.AppendAllText(_logFile, $"{now} {txt}{Environment.NewLine}");
            }
        }
    }
}
