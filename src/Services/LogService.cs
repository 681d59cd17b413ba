/*
 * Sets up NLog to write to one log file per day in a per-user folder, changes the active log
 * level, deletes old log files and writes per-pass calculated values at Debug level. The log
 * folder path is set once in the constructor and is read by both InitLogger and DeleteExpiredLogs.
 * InitLogger must run on an instance before DeleteExpiredLogs, because the logger it stores is
 * used on both the success and the error path. LogValues reads its column order from
 * GetLogProperties. With isNew it first builds a header line of names, using GetProps to expand
 * arrays and AddVBContinuation to break long lines.
 */
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using ServiceApp.Enums;
using ServiceApp.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace ServiceApp.Services
{
    /// <summary>
    /// One instance holds the log folder path and the logger that InitLogger creates.
    /// </summary>
    public class LogService : ILogService
    {
        /// <summary>
        /// The name under which the file target is created and added to the configuration.
        /// </summary>
        private const string _fileTargetName = "FileTarget1";
        /// <summary>
        /// Ends with a slash, so file names and patterns can be appended to it directly.
        /// </summary>
        private string _logPath { get; set; }
        /// <summary>
        /// Null until InitLogger assigns it.
        /// </summary>
        private NLog.ILogger _logger { get; set; }

        public LogService()
        {
            // Expanded once per instance; if the variable is not defined,
            // ExpandEnvironmentVariables leaves that text unchanged.
            _logPath = Environment.ExpandEnvironmentVariables(@"%userprofile%/AppData/Local/TelnoTo-ROAM/Logs/");
        }

        /// <summary>
        /// Replaces the whole process-wide NLog configuration with this one target and one rule, so
        /// any targets or rules set up earlier are dropped. It reports Success unless an exception
        /// escapes.
        /// </summary>
        public ServiceResult InitLogger(LogLevel logLevel)
        {
            // Init NLog
            LoggingConfiguration config = new LoggingConfiguration();
            // ${shortdate} starts a new file for each calendar day, named by its date. Each line
            // holds pipe-separated fields, and exception details are added after the message when
            // one is logged.
            FileTarget fileTarget = new FileTarget(_fileTargetName)
            {
                FileName = _logPath + "${shortdate}.log",
                Layout = "${processid}|${longdate}|${uppercase:${level}}|${logger}|${message} ${exception:format=tostring}"
            };

            config.AddTarget(fileTarget);

            // "*" matches every logger name, so all events at logLevel or above go to the daily
            // file. The rule is in the configuration before it is assigned, so loggers that
            // already exist are reconfigured with it.
            LoggingRule rule = new LoggingRule("*", logLevel, fileTarget);
            config.LoggingRules.Add(rule);

            // Assigning the configuration is what makes it take effect.
            LogManager.Configuration = config;

            // The logger is named after this class and is stored for use by DeleteExpiredLogs.
            _logger = LogManager.GetCurrentClassLogger();
            _logger.Info($"InitLogger(): Logger Configured. Path={fileTarget.FileName}");

            return new ServiceResult(Result.Success);
        }

        /// <summary>
        /// Each rule is set to pass logLevel through Fatal. For example, Warn enables Warn, Error
        /// and Fatal and drops Info, Debug and Trace. It reads LogManager.Configuration, so a
        /// configuration must already be set, as InitLogger does.
        /// </summary>
        public ServiceResult UpdateLogLevel(LogLevel logLevel)
        {
            // Every rule in the configuration is changed, not only the one InitLogger added.
            foreach(var rule in LogManager.Configuration.LoggingRules)
            {
                rule.SetLoggingLevels(logLevel, LogLevel.Fatal);
            }
            // Loggers that already exist keep their old levels until they are reconfigured.
            LogManager.ReconfigExistingLoggers();

            return new ServiceResult(Result.Success);
        }

        /// <summary>
        /// Searches only the top level of the log folder. If the folder does not exist, GetFiles
        /// throws, and the method logs the exception and returns Error. A failure on any file stops
        /// the loop, so the remaining files are left in place. A negative retentionDays puts the
        /// cutoff in the future, so every file matches.
        /// </summary>
        public ServiceResult DeleteExpiredLogs(int retentionDays)
        {
            try
            {
                // Only files ending in .log are considered.
                foreach (string file in Directory.GetFiles(_logPath, "*.log"))
                {
                    FileInfo fInfo = new FileInfo(file);
                    // Uses last access time against a cutoff of retentionDays before now. For
                    // example, with 5 a check run at noon deletes files last accessed before noon
                    // five days earlier.
                    if (fInfo.LastAccessTime < DateTime.Now.AddDays(-retentionDays))
                        fInfo.Delete();
                }
            }
            catch(Exception ex)
            {
                // The exception is passed to the logger, so the ${exception} part of the layout
                // writes its details.
                _logger.Error(ex, "DeleteExpiredLogs(): Exception deleting expired logs.");
                return new ServiceResult(Result.Error);
            }

            _logger.Info("DeleteExpiredLogs(): Success");
            return new ServiceResult(Result.Success);
        }

        /// <summary>
        /// Writes at Debug level one line per pass: the section, then the CalcData values that
        /// GetLogProperties lists, comma-separated. With isNew, the names come first as a VB
        /// statement. Takes its own logger, since the service provider's instance never runs
        /// InitLogger.
        /// </summary>
        public void LogValues(ProjectionModel model, string section, bool isNew = false)
        {
            // Uses the current global configuration, so these lines reach the file only when the
            // active rules include Debug.
            NLog.ILogger logger = LogManager.GetCurrentClassLogger();
            // The header and the value lines walk the same list, so their columns line up in the
            // same order.
            List<ParamType> props = GetLogProperties();

            if (isNew)
            {
                // Builds text like dataString = section & "," & fc022 & "," & ..., with one name
                // per scalar and one per array element.
                string vbString = "dataString = ";
                int nameIdx = 0;

                foreach (var prop in props)
                {
                    // A scalar adds its own name. An array is expanded by GetProps, so Tube (2 by
                    // 4) gives Tube(0.0) through Tube(1.3), eight names. A DimCount above 3 gives
                    // no names.
                    List<string> names = prop.DimCount == 0 ? new List<string> { prop.Name } : GetProps(prop)["VB"];
                    foreach (var name in names)
                    {
                        // The separator " & \",\" & " is nine characters long, which is why nine
                        // characters are cut off elsewhere.
                        vbString += name + " & \",\" & ";
                        // The pre-increment makes the count start at 1, so the 20th, 40th and
                        // later names trigger a line break.
                        vbString = AddVBContinuation(vbString, ++nameIdx);
                    }
                }

                // The separator after the last name is cut off.
                logger.Debug(vbString.Substring(0, vbString.Length - 9));
            }

            // Writes one Debug line per pass, each starting with the same section text.
            foreach (var pass in model.Pass)
            {
                var values = new List<string> { section };

                // The first entry, "section", is the section itself; the others are CalcData members.
                foreach (var prop in props.GetRange(1, props.Count - 1))
                {
                    // Each name after the first must be a public property of CalculatedData.
                    // Otherwise GetProperty returns null and this call throws. Names listed twice,
                    // such as prod and PProd, are written twice.
                    object value = typeof(ProjectionModel.CalculatedData).GetProperty(prop.Name).GetValue(pass.CalcData);
                    // Arrays are flattened in the order they enumerate, which is row-major for
                    // multidimensional arrays. The number of values comes from the actual array
                    // length, not from Dim1Max, so the header and the values only line up when the
                    // two sizes agree.
                    if (value is Array array)
                    {
                        foreach (var entry in array)
                            values.Add(Convert.ToString(entry));
                    }
                    else
                    {
                        // A null value becomes an empty string, so the column count stays the
                        // same.
                        values.Add(Convert.ToString(value));
                    }
                }

                logger.Debug(string.Join(",", values));
            }
        }

        /// <summary>
        /// On every 20th name, the trailing separator is removed and a new line is started that
        /// continues the same string. For example, after name 20 the line ends with that name, and
        /// the next line begins dataString = dataString &amp; "," &amp; before name 21, so the
        /// comma between the two names is kept.
        /// </summary>
        private string AddVBContinuation(string vbString, int nameIdx)
        {
            if (nameIdx % 20 == 0)
            {
                vbString = vbString.Substring(0, vbString.Length - 9);
                vbString += Environment.NewLine + "dataString = dataString & \",\" & ";
            }

            return vbString;
        }

        /// <summary>
        /// Builds VB-style element names with indices from 0 to Max minus 1, using dots between
        /// indices for two and three dimensions. For example, t_ion_ppm with Dim1Max 14 gives
        /// t_ion_ppm(0) through t_ion_ppm(13).
        /// </summary>
        private Dictionary<string, List<string>> GetProps(ParamType prop)
        {
            Dictionary<string, List<string>> stringList = new Dictionary<string, List<string>>();
            stringList.Add("VB", new List<string>());
            stringList.Add("CS", new List<string>());

            int dimCount = prop.DimCount;
            switch (dimCount)
            {
                case 1:
                    for (int i = 0; i < prop.Dim1Max; i++)
                        stringList["VB"].Add($"{prop.Name}({i})");
                    break;
                case 2:
                    for (int i = 0; i < prop.Dim1Max; i++)
                    {
                        for (int j = 0; j < prop.Dim2Max; j++)
                            stringList["VB"].Add($"{prop.Name}({i}.{j})");
                    }
                    break;
                case 3:
                    for (int i = 0; i < prop.Dim1Max; i++)
                    {
                        for (int j = 0; j < prop.Dim2Max; j++)
                        {
                            for (int k = 0; k < prop.Dim3Max; k++)
                                stringList["VB"].Add($"{prop.Name}({i}.{j}.{k})");
                        }
                    }
                    break;
            }

            return stringList;
        }

        /// <summary>
        /// Builds the fixed list on each call. Its order sets the column order in LogValues. The
        /// first entry must stay "section", because LogValues skips it and writes the section
        /// argument in its place.
        /// </summary>
        private List<ParamType> GetLogProperties()
        {
            var props = new List<ParamType>
            {
                new ParamType { Name = "section", Type = "string"},
                new ParamType { Name = "fc022", Type = "double"},
                new ParamType { Name = "Feed_Ret", Type = "double"},
                new ParamType { Name = "Con_Ret", Type = "double"},
                new ParamType { Name = "cph", Type = "double"},
                new ParamType { Name = "pph", Type = "double"},
                new ParamType { Name = "dos", Type = "double"},
                new ParamType { Name = "RetStatus", Type = "double"},
                new ParamType { Name = "cph2", Type = "double"},
                new ParamType { Name = "pph2", Type = "double"},
                new ParamType { Name = "age", Type = "double"},
                new ParamType { Name = "bfact", Type = "double"},
                new ParamType { Name = "ftemp", Type = "double"},
                new ParamType { Name = "TCor", Type = "double"},
                new ParamType { Name = "PProd", Type = "double"},
                new ParamType { Name = "sp_fact", Type = "double"},
                new ParamType { Name = "fee", Type = "double"},
                new ParamType { Name = "con", Type = "double"},
                new ParamType { Name = "fco3", Type = "double"},
                new ParamType { Name = "fco2", Type = "double"},
                new ParamType { Name = "fhco3", Type = "double"},
                new ParamType { Name = "acids", Type = "double"},
                new ParamType { Name = "acidc", Type = "double"},
                new ParamType { Name = "caustic", Type = "double"},
                new ParamType { Name = "fcl", Type = "double"},
                new ParamType { Name = "fso4", Type = "double"},
                new ParamType { Name = "fna", Type = "double"},
                new ParamType { Name = "prod_toti", Type = "double"},
                new ParamType { Name = "prod_totp", Type = "double"},
                new ParamType { Name = "deltapav", Type = "double"},
                new ParamType { Name = "osm_c", Type = "double"},
                new ParamType { Name = "feedav", Type = "double"},
                new ParamType { Name = "pnetn_av", Type = "double"},
                new ParamType { Name = "flow_ft", Type = "double"},
                new ParamType { Name = "rec_l", Type = "double"},
                new ParamType { Name = "rec_h", Type = "double"},
                new ParamType { Name = "rec_av", Type = "double"},
                new ParamType { Name = "pressf", Type = "double"},
                new ParamType { Name = "Rec", Type = "double"},
                new ParamType { Name = "p_salp", Type = "double"},
                new ParamType { Name = "p_prod", Type = "double"},
                new ParamType { Name = "flow_f", Type = "double"},
                new ParamType { Name = "flow_pt", Type = "double"},
                new ParamType { Name = "press_l", Type = "double"},
                new ParamType { Name = "press_h", Type = "double"},
                new ParamType { Name = "flow_b", Type = "double"},
                new ParamType { Name = "flow_bav", Type = "double"},
                new ParamType { Name = "deltap", Type = "double"},
                new ParamType { Name = "pneti", Type = "double"},
                new ParamType { Name = "prod", Type = "double"},
                new ParamType { Name = "feed", Type = "double"},
                new ParamType { Name = "sumfp", Type = "double"},
                new ParamType { Name = "fdecl", Type = "double"},
                new ParamType { Name = "avsp", Type = "double"},
                new ParamType { Name = "osma", Type = "double"},
                new ParamType { Name = "osmb", Type = "double"},
                new ParamType { Name = "tdsf", Type = "double"},
                new ParamType { Name = "avg_ppress", Type = "double"},
                new ParamType { Name = "ppress_sum", Type = "double"},
                new ParamType { Name = "ftemp2", Type = "double"},
                new ParamType { Name = "pprod2", Type = "double"},
                new ParamType { Name = "recint", Type = "double"},
                new ParamType { Name = "start", Type = "double"},
                new ParamType { Name = "elapsed", Type = "double"},
                new ParamType { Name = "ph", Type = "double"},
                new ParamType { Name = "fph", Type = "double"},
                new ParamType { Name = "feedflow", Type = "double"},
                new ParamType { Name = "nbanks", Type = "int"},
                new ParamType { Name = "el_tot", Type = "double"},
                new ParamType { Name = "str", Type = "string"},
                new ParamType { Name = "ptr", Type = "string"},
                new ParamType { Name = "ptr2", Type = "string"},
                new ParamType { Name = "tdsc", Type = "double"},
                new ParamType { Name = "TotalArea", Type = "double"},
                new ParamType { Name = "Tube", Type = "array-int", DimCount = 2, Dim1Max = 2, Dim2Max = 4},
                new ParamType { Name = "t_ion_ppm", Type = "array-double", DimCount = 1, Dim1Max = 14},
                new ParamType { Name = "ion_ppmf", Type = "array-double", DimCount = 1, Dim1Max = 14},
                new ParamType { Name = "ion_ppm", Type = "array-double", DimCount = 1, Dim1Max = 14},
                new ParamType { Name = "prod", Type = "double"},
                new ParamType { Name = "PProd", Type = "double"},
                new ParamType { Name = "Blend", Type = "double"},
                new ParamType { Name = "PANumd", Type = "array-string", DimCount = 1, Dim1Max = 19},
                new ParamType { Name = "pnetn", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "col", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "Rej_Ions", Type = "array-double", DimCount = 1, Dim1Max = 14},
                new ParamType { Name = "el_bank", Type = "array-int", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "area", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "leak", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "pcoef", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "atc", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "afact", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "prod_sn", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "prod_snt", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "prod_toti", Type = "double"},
                new ParamType { Name = "prod_totp", Type = "double"},
                new ParamType { Name = "rej", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "press_feed", Type = "array-double", DimCount = 1, Dim1Max = 7},
                new ParamType { Name = "flow_feed", Type = "array-double", DimCount = 1, Dim1Max = 5},
                new ParamType { Name = "ion_ppmp", Type = "array-double", DimCount = 1, Dim1Max = 14},
                new ParamType { Name = "ion_ppmb", Type = "array-double", DimCount = 1, Dim1Max = 14},
                new ParamType { Name = "ion_ppmc", Type = "array-double", DimCount = 1, Dim1Max = 14},
                new ParamType { Name = "scp", Type = "array-double", DimCount = 1, Dim1Max = 15},
                new ParamType { Name = "scpk", Type = "array-double", DimCount = 1, Dim1Max = 15},
            };

            return props;
        }

        /// <summary>
        /// Describes one logged field: its name, a type label, a dimension count from 0 to 3, and
        /// the size of each dimension used by GetProps.
        /// </summary>
        public class ParamType
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public int DimCount { get; set; }
            public int Dim1Max { get; set; }
            public int Dim2Max { get; set; }
            public int Dim3Max { get; set; }

            /// <summary>
            /// The defaults describe a scalar with no dimensions, which LogValues writes under its
            /// own name.
            /// </summary>
            public ParamType()
            {
                Name = "";
                Type = "string";
                DimCount = 0;
                Dim1Max = 0;
                Dim2Max = 0;
                Dim3Max = 0;
            }
        }
    }
}
