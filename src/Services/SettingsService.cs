/*
 * Keeps the application's settings in one shared in-memory model and persists them as JSON under
 * the user's local app data folder, with element data in a separate elements.json. LoadSettings
 * drives the flow: it creates settings.json if it is missing, deserializes it, and then attaches
 * the dictionary returned by LoadElements. LoadElements seeds its file by moving a copy from the
 * application base directory or by writing built-in defaults. ValidateSettings then repairs blank
 * or out-of-range values and saves if it changed anything. SaveSettings writes every property
 * except Elements, so element data is persisted only in elements.json. SetSetting updates named
 * fields on the same shared Settings object and then saves.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NLog;
using ServiceApp.Enums;
using ServiceApp.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace ServiceApp.Services
{
    public class SettingsService : ISettingsService
    {
        private readonly ILogger<SettingsService> _logger;
        /// <summary>
        /// This is shared state that every method reads and writes. LoadSettings replaces it with a
        /// new object, so references taken to the old instance stop following later changes.
        /// </summary>
        public SettingsModel Settings { get; set; }
        /// <summary>
        /// Expanded once at construction. No method here creates the folder, so it must already
        /// exist for the StreamWriter calls to succeed; otherwise saves return Error.
        /// </summary>
        private readonly string _settingsPath;
        /// <summary>
        /// Used by ValidateSettings when the stored save path is blank.
        /// </summary>
        private readonly string _defaultLastSavePath;
        private readonly string _defaultLastSaveReportPath;

        private readonly string _elementsFileName;
        private readonly string _elementsFullPath;

        public SettingsService(ILogger<SettingsService> logger)
        {
            _logger = logger;
            _settingsPath = Environment.ExpandEnvironmentVariables("%userprofile%/AppData/Local/TelnoTo-ROAM/settings.json");
            _defaultLastSavePath = Environment.ExpandEnvironmentVariables("%UserProfile%/Documents");
            // Both defaults resolve to the same Documents folder.
            _defaultLastSaveReportPath = Environment.ExpandEnvironmentVariables("%UserProfile%/Documents");

            // The bare file name is reused to look for a copy next to the executable before the
            // app data path is used.
            _elementsFileName = @"elements.json";
            _elementsFullPath = Environment.ExpandEnvironmentVariables("%userprofile%/AppData/Local/TelnoTo-ROAM/" + _elementsFileName);

            // Placeholder until LoadSettings runs. A save made before loading writes this empty
            // model's values.
            Settings = new SettingsModel();
        }

        /// <summary>
        /// Applies each pair by lowercased key, so "LogLevel" and "loglevel" hit the same case, and
        /// unknown keys are ignored. Values are stored as given, except the two integer settings,
        /// which go through Convert.ToInt32.
        /// </summary>
        public ServiceResult SetSetting(IDictionary<string, string> settings)
        {
            // Holds the pair currently being applied so the catch can log which key and value
            // failed.
            var s = new KeyValuePair<string, string>();

            try
            {
                // Pairs applied before a failing one stay set in memory. The error return skips
                // the save, so those values are not written until some later save.
                foreach (var p in settings)
                {
                    s = p;

                    switch (p.Key.ToLower())
                    {
                        case "lastprojectionby":
                            Settings.LastProjectionBy = p.Value;
                            break;
                        case "lastsavepath":
                            Settings.LastSavePath = p.Value;
                            break;
                        case "lastsavereportpath":
                            Settings.LastSaveReportPath = p.Value;
                            break;
                        case "loglevel":
                            Settings.LogLevel = p.Value;
                            break;
                        case "logretentiondays":
                            // Convert.ToInt32 turns null into 0 and throws on text such as "12.5"
                            // or "abc". Zero or a negative value is accepted here; only
                            // ValidateSettings on a later load resets values below 1.
                            Settings.LogRetentionDays = Convert.ToInt32(p.Value);
                            break;
                        case "iterationtimeoutseconds":
                            Settings.IterationTimeoutSeconds = Convert.ToInt32(p.Value);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"SetSetting(): Exception setting '{s.Key}' with '{s.Value}'.");
                return new ServiceResult(Result.Error, null);
            }

            // Runs once after all pairs are applied. Its own result is not passed on; the method
            // reports Success whenever every pair applied.
            SaveSettings();

            return new ServiceResult(Result.Success, null);
        }

        /// <summary>
        /// Returns Success only when the settings file reads, the elements load and validation
        /// passes. Any exception in between is logged and becomes Critical with null Data.
        /// </summary>
        public ServiceResult LoadSettings()
        {
            _logger.LogInformation($"LoadSettings(): Entered. Path='{_settingsPath}'");

            if (!File.Exists(_settingsPath))
            {
                _logger.LogInformation($"LoadSettings(): Settings file doesn't exist");

                // A missing file is first written from the current in-memory model (the empty
                // placeholder at startup), so the read below has a file to open.
                var createResult = SaveSettings();

                if (createResult.Result != Result.Success)
                {
                    return createResult;
                }
            }

            try
            {
                // Load settings from file
                using (StreamReader sr = new StreamReader(_settingsPath))
                {
                    var json = sr.ReadToEnd();
                    // An empty or "null" file gives null, so a fresh model takes its place and
                    // ValidateSettings fills in the defaults.
                    Settings = JsonConvert.DeserializeObject<SettingsModel>(json) ?? new SettingsModel();
                }

                // By this point Settings has already been replaced by the file contents. A failure
                // here therefore returns Critical while the newly read values remain in memory.
                var elementsLoadResult = LoadElements();
                if (elementsLoadResult.Result != Result.Success)
                {
                    throw new Exception("Elements file is not valid.");
                }
                // Data is typed as object, so a cast is needed. On Success it is the dictionary
                // built by LoadElements; it is null when elements.json holds only a JSON null.
                Settings.Elements = (Dictionary<string, ElementModel>)elementsLoadResult.Data;
                    
                // Validate loaded settings
                var validateResult = ValidateSettings();

                if (validateResult.Result != Result.Success)
                {
                    // The validation message is placed in the exception text, so it reaches the
                    // critical log entry written in the catch.
                    throw new Exception($"Settings file is not valid: {validateResult.Data}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "LoadSettings(): Exception reading settings file.");
                return new ServiceResult(Result.Critical, null);
            }

            _logger.LogInformation($"LoadSettings(): IterationsTimeoutSeconds = {Settings.IterationTimeoutSeconds}");
            _logger.LogInformation("LoadSettings(): Success");

            return new ServiceResult(Result.Success, null);
        }
        /// <summary>
        /// Converts the whole model to a JObject so the Elements property can be stripped before
        /// writing. Enums are written by name via StringEnumConverter. The file is overwritten
        /// (append false), and any exception is logged and returns Error.
        /// </summary>
        public ServiceResult SaveSettings()
        {
            _logger.LogInformation($"SaveSettings(): Entered. Path = '{_settingsPath}'");

            try
            {
                using (StreamWriter sw = new StreamWriter(_settingsPath, false))
                {
                    var jObject = JObject.FromObject(Settings);
                    // Element data belongs to elements.json. Without this removal, settings.json
                    // would duplicate it, and LoadSettings would overwrite that copy with
                    // LoadElements' result on the next load anyway.
                    jObject.Remove("Elements");
                    var json = jObject.ToString(Formatting.Indented, new StringEnumConverter());

                    sw.Write(json);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SaveSettings(): Exception writing settings file.");
                return new ServiceResult(Result.Error, null);
            }

            _logger.LogInformation("SaveSettings(): Success");
            return new ServiceResult(Result.Success, null);
        }
        /// <summary>
        /// Repairs each setting in place when it is blank or out of range, and remembers whether
        /// anything changed so the file is written once at the end. For example, LogRetentionDays 0
        /// and IterationTimeoutSeconds -3 become 5 and 10, modified turns true, and SaveSettings
        /// runs a single time.
        /// </summary>
        private ServiceResult ValidateSettings()
        {
            var result = new ServiceResult(Result.Success, null);
            var logMessage = "";
            var modified = false;

            // Keeps the property reads below from throwing on a null model.
            if (Settings == null)
            {
                Settings = new SettingsModel();
            }

            // If the LastSavePath stored is null or empty, set it to %UserProfile%\Documents
            if (String.IsNullOrWhiteSpace(Settings.LastSavePath))
            {
                Settings.LastSavePath = _defaultLastSavePath;
                modified = true;
            }

            // If the LastSaveReportPath stored is null or empty, set it to %UserProfile%\Documents
            if (String.IsNullOrWhiteSpace(Settings.LastSaveReportPath))
            {
                Settings.LastSaveReportPath = _defaultLastSaveReportPath;
                modified = true;
            }

            // Attempt to get the Log Level enum for the value stored, if there's an issue set the LogLevel back to Info
            try
            {
                // FromString throws for a null or unrecognised level name, and the catch resets
                // it. The parsed level is discarded, so a valid stored string is kept exactly as
                // written.
                NLog.LogLevel.FromString(Settings.LogLevel);
            }
            catch (Exception)
            {
                // LogLevel.Info.ToString() yields "Info", the name stored back into the settings.
                Settings.LogLevel = NLog.LogLevel.Info.ToString();
                modified = true;
            }

            // If the value is less than 1, return back to the default of 5
            if (Settings.LogRetentionDays < 1)
            {
                Settings.LogRetentionDays = 5;
                modified = true;
            }

            // If the value is less than 1, return back to the default of 10
            if (Settings.IterationTimeoutSeconds < 1)
            {
                Settings.IterationTimeoutSeconds = 10;
                modified = true;
            }

            

            // If we have made changes to the object, save it back to the settings file
            if (modified)
            {
                // The save's result is not checked. The repaired values stay in memory whether or
                // not the write succeeds.
                SaveSettings();
            }

            // Assign logMessage to result.Data if we have one
            if (!String.IsNullOrWhiteSpace(logMessage))
            {
                result.Result = Result.Critical;
                result.Data = logMessage;
            }

            return result;
        }

        /// <summary>
        /// Ensures elements.json exists in the app data folder and then deserializes it into a
        /// dictionary keyed by the JSON property names, returned as Data. If the file cannot be
        /// read or parsed, the method returns Critical with null Data.
        /// </summary>
        public ServiceResult LoadElements()
        {
            _logger.LogInformation($"LoadElements(): Entered. Path='{_elementsFullPath}'");

            if (!File.Exists(_elementsFullPath))
            {
                _logger.LogInformation($"LoadElements(): Elements file doesn't exist");
                _logger.LogInformation("Current Dir: " + AppDomain.CurrentDomain.BaseDirectory);
                // The shipped copy is moved rather than copied, so the base-directory file is used
                // up on first run. This Move sits outside the try below, so its exceptions
                // propagate; in LoadSettings they land in the catch and produce Critical.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/" + _elementsFileName))
                {
                    File.Move(AppDomain.CurrentDomain.BaseDirectory + "/" + _elementsFileName, _elementsFullPath);
                }
                else
                {
                    // Reached only when neither location has the file, so the built-in defaults
                    // become the file's contents.
                    var createResult = SaveElements();

                    if (createResult.Result != Result.Success)
                    {
                        return createResult;
                    }
                }
            }
            // This initial empty dictionary is always replaced by the deserialize result or
            // abandoned by the catch.
            var elements = new Dictionary<string, ElementModel>();
            try
            {
                // Load elements from file
                using (StreamReader sr = new StreamReader(_elementsFullPath))
                {
                    var json = sr.ReadToEnd();
                    elements = JsonConvert.DeserializeObject<Dictionary<string, ElementModel>>(json);
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "LoadElements(): Exception reading elements file.");
                return new ServiceResult(Result.Critical, null);
            }

            _logger.LogInformation("LoadElements(): Success");

            return new ServiceResult(Result.Success, elements);
        }
        /// <summary>
        /// Writes the built-in defaults as indented JSON, overwriting any existing file. A write
        /// failure returns Error, which LoadElements passes straight back to its caller.
        /// </summary>
        private ServiceResult SaveElements()
        {
            _logger.LogInformation($"SaveElements(): Entered. Path = '{_elementsFullPath}'");

            try
            {
                using (StreamWriter sw = new StreamWriter(_elementsFullPath, false))
                {
                    var json = JsonConvert.SerializeObject(DefaultElements(), Formatting.Indented, new StringEnumConverter());

                    sw.Write(json);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SaveElements(): Exception writing elements file.");
                return new ServiceResult(Result.Error, null);
            }

            _logger.LogInformation("SaveElements(): Success");
            return new ServiceResult(Result.Success, null);
        }
        /// <summary>
        /// Builds thirteen built-in entries keyed by their Model text. Dictionary.Add throws on a
        /// repeated key, so every entry needs a distinct Model. Reassigning newElement after each
        /// Add does not affect entries already stored, because each Add keeps a reference to its
        /// own object.
        /// </summary>
        private Dictionary<string, ElementModel> DefaultElements()
        {
            var result = new Dictionary<string,ElementModel>();

            var newElement = new ElementModel
            {
                Model = "4040-BW",
                Diameter = 4,
                Length = 40,
                Reject = 99.5,
                Flow = 2400,
                pcoef = 0.12,
                pExp = 1.35,
                area = 85,
                leak = 0.001,
                Atc1 = 9.902317,
                PSTD = 198,
                TCor = 2700
            };
            // The key is taken from the entry's own Model, so the key and the stored Model always
            // match.
            result.Add(newElement.Model, newElement);

            newElement = new ElementModel
            {
                Model = "4040-LE",
                Diameter = 4,
                Length = 40,
                Reject = 99.3,
                Flow = 3350,
                pcoef = 0.12,
                pExp = 1.35,
                area = 85,
                leak = 0.001,
                Atc1 = 13.82198,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            newElement = new ElementModel
            {
                Model = "4040-FR",
                Diameter = 4,
                Length = 40,
                Reject = 99.3,
                Flow = 1952,
                pcoef = 0.12,
                pExp = 1.35,
                area = 75,
                leak = 0.001,
                Atc1 = 9.127736,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            newElement = new ElementModel
            {
                Model = "4040-XLE",
                Diameter = 4,
                Length = 40,
                Reject = 99.2,
                Flow = 5611,
                pcoef = 0.189,
                pExp = 1.49,
                area = 85,
                leak = 0.001,
                Atc1 = 23.15079,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            // This entry uses PSTD 98 where the other 4040 entries use 198.
            newElement = new ElementModel
            {
                Model = "4040-NF9",
                Diameter = 4,
                Length = 40,
                Reject = 98,
                Flow = 3600,
                pcoef = 0.2,
                pExp = 1.45,
                area = 85,
                leak = 0.002,
                Atc1 = 30.01008,
                PSTD = 98,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            // The 8040 entries share Diameter 7.9 and Length 40 and differ in Flow, area,
            // coefficients and Atc1.
            newElement = new ElementModel
            {
                Model = "8040-BW-365",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.5,
                Flow = 9800,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 365,
                leak = 0.001,
                Atc1 = 9.416245,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            newElement = new ElementModel
            {
                Model = "8040-BW-400",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.5,
                Flow = 10700,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 400,
                leak = 0.001,
                Atc1 = 9.381414,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            newElement = new ElementModel
            {
                Model = "8040-BW-440",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.5,
                Flow = 11700,
                pcoef = 0.037,
                pExp = 1.35,
                area = 440,
                leak = 0.001,
                Atc1 = 9.32562,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);
            
            newElement = new ElementModel
            {
                Model = "8040-LE-400",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.3,
                Flow = 16000,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 400,
                leak = 0.001,
                Atc1 = 14.02828,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            newElement = new ElementModel
            {
                Model = "8040-LE-440",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.3,
                Flow = 17539,
                pcoef = 0.037,
                pExp = 1.35,
                area = 440,
                leak = 0.001,
                Atc1 = 13.97966,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            newElement = new ElementModel
            {
                Model = "8040-FR-400/34",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.4,
                Flow = 10250,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 400,
                leak = 0.001,
                Atc1 = 8.986869,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            newElement = new ElementModel
            {
                Model = "8040-XLE-440",
                Diameter = 7.9,
                Length = 40,
                Reject = 99.2,
                Flow = 28484,
                pcoef = 0.037,
                pExp = 1.35,
                area = 440,
                leak = 0.001,
                Atc1 = 22.7035,
                PSTD = 198,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            // Like the 4040 NF9 entry, this one carries PSTD 98 rather than 198.
            newElement = new ElementModel
            {
                Model = "8040-NF9-400",
                Diameter = 7.9,
                Length = 40,
                Reject = 98,
                Flow = 17100,
                pcoef = 0.0124,
                pExp = 1.56,
                area = 400,
                leak = 0.001,
                Atc1 = 30.29143,
                PSTD = 98,
                TCor = 2700
            };
            result.Add(newElement.Model, newElement);

            // A new dictionary is built on every call, so changes by the caller do not carry into
            // later default sets.
            return result;
        }
    }
}
