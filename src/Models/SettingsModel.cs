/*
 * Application settings, including a dictionary of element specifications.
 */
using System.Collections.Generic;

namespace ServiceApp.Models
{
    public class SettingsModel
    {
        public string AppVersion
        {
            // Not stored: each read returns the version of the executing assembly, so nothing
            // assigned to settings can change it.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
        public string LastProjectionBy { get; set; }
        public string LastSavePath { get; set; }
        public string LastSaveReportPath { get; set; }
        public string LogLevel { get; set; }
        public int LogRetentionDays { get; set; }
        public int IterationTimeoutSeconds { get; set; }
        public Dictionary<string, ElementModel> Elements { get; set; }

        public SettingsModel()
        {
            // Elements starts as an empty dictionary, so it is not null unless a caller sets it
            // so.
            Elements = new Dictionary<string, ElementModel>();
        }
    }
}
