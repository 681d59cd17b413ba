/*
 * Runs a console process that answers requests from an Electron front end over ElectronCGI. Main
 * first runs AppInit, which builds the dependency-injection container, sets up NLog, loads
 * settings and stores service instances in static fields. It then builds the connection, registers
 * named handlers and starts listening. Each handler takes a string payload, usually JSON
 * deserialized into a model, calls one of the static services and returns a ServiceResult or a
 * string. The handlers read the static fields, so AppInit must have run before any request
 * arrives.
 */
using ElectronCgi.DotNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog;
using NLog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using ServiceApp.Enums;
using ServiceApp.Models;
using ServiceApp.Services;

namespace ServiceApp
{
    class Program
    {
        // Class variables
        private static Connection _connection;
        /// <summary>
        /// Set by AppInit and read by every handler; each AppInit call replaces them with fresh
        /// instances.
        /// </summary>
        private static NLog.ILogger _logger;
        private static ISettingsService _settingsService;
        private static IProjectionService _projectionService;
        private static IRawWaterService _rawWaterService;
        private static IDesignCalculationService _designCalculationService;
        private static IReportService _reportService;

        static void Main(string[] args)
        {
            // Runs before the --version check, so settings are loaded and expired logs deleted
            // even when only the version is printed.
            AppInit();

            // Print the ROAM Application Version when the first argument is "--version"
            if (args != null && args.Length > 0 && args[0].Trim() == "--version")
            {
                Console.WriteLine("ROAM Application Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                return;
            }

            // Creating the log
            string elcLogPath = Environment.ExpandEnvironmentVariables(@"%userprofile%\AppData\Local\Cyvirex-Nadir-ROAM\logs\electroncgi.log");
            _logger.Info($"electronCGI log path: {elcLogPath}");
            // Built after AppInit so _logger is already set; ElectronCGI writes its own log file,
            // separate from the NLog output.
            _connection = new ConnectionBuilder()
                            .WithLogging(elcLogPath)
                            .Build();

            // Registering handlers for different modules.
            // Each registration is encapsulated in a function for easier maintenance.
            InitAppHandlers();
            InitProjectionHandlers();
            InitTestHandlers();
            InitSettingHandlers();
            // All handlers must be registered before Listen starts taking requests from the front
            // end.
            InitReportHandlers();

            // Start listening for commands..
            _connection.Listen();
        }

        /// <summary>
        /// Initialization
        /// </summary>
        static ServiceResult AppInit()
        {
            
            // Initialize the services, these will be available to the method throughout the entire process lifetime.
            ServiceProvider _serviceProvider = new ServiceCollection()
                .AddLogging()
                .AddSingleton<ISettingsService, SettingsService>()
                .AddTransient<IComputationService, ComputationService>()
                .AddTransient<IProjectionService, ProjectionService>()
                .AddTransient<IRawWaterService, RawWaterService>()
                .AddTransient<IDesignCalculationService, DesignCalculationService>()
                .AddTransient<IReportService, ReportService>()
                .AddTransient<ILogService, LogService>()
                .BuildServiceProvider();

            // Initialize LogService
            var logService = new LogService();
            // The log service is created directly rather than taken from the container, and starts
            // at Info because the configured level is only known after settings load.
            logService.InitLogger(NLog.LogLevel.Info);
            // Routes Microsoft.Extensions.Logging output, used by services such as
            // ComputationService through ILogger<T>, to NLog.
            _serviceProvider.GetService<ILoggerFactory>()
                .AddNLog();
            _logger = LogManager.GetCurrentClassLogger();
            _logger.Info("ElectronCGI AppInit(): Entered.");

            // Get the SettingsService to handle the SettingsService.LoadSettings() exception
            _projectionService = _serviceProvider.GetService<IProjectionService>();
            // SettingsService is a singleton, so within one provider every resolution shares the
            // loaded Settings; the transient services are each resolved once here and then reused
            // through the static fields.
            _settingsService = _serviceProvider.GetService<ISettingsService>();
            _rawWaterService = _serviceProvider.GetService<IRawWaterService>();
            _designCalculationService = _serviceProvider.GetService<IDesignCalculationService>();
            _reportService = _serviceProvider.GetService<IReportService>();

            // The exception is held rather than rethrown so both a thrown load and a non-Success
            // result take the same fatal path.
            Exception ex = null;
            // Starts as Result.None so that, when LoadSettings throws, the check below still sees
            // a non-Success result.
            ServiceResult result = new ServiceResult(Result.None);


            // Load the settings. Fatal error if exception occurs.
            try
            {
                result = _settingsService.LoadSettings();
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            // LoadSettings counts as successful only when it returns Result.Success; any other
            // value, or an exception, stops initialisation here.
            if (ex != null || result.Result != Result.Success)
            {
                // ex is null when LoadSettings returned a non-Success result without throwing; on
                // this path the Info level stays in effect and the log-level update and
                // expired-log cleanup are skipped.
                _logger.Fatal(ex, "Main(): Exception loading settings.");
                return new ServiceResult(Result.Critical);
            }

            // Use the setting data to update the log level
            logService.UpdateLogLevel(NLog.LogLevel.FromString(_settingsService.Settings.LogLevel));

            // From here messages are filtered at the level named in the settings; for example, a
            // LogLevel of "Warn" would suppress this Info line.
            _logger.Info("ElectronCGI AppInit(): Settings service initialized successfully.");

            // Clean up any leftover expired logs
            logService.DeleteExpiredLogs(_settingsService.Settings.LogRetentionDays);

            // Log cleanup runs only after a successful settings load, since it needs
            // LogRetentionDays.
            return new ServiceResult(Result.Success);
        }

        /// <summary>
        /// Init the App handlers
        /// </summary>
        private static void InitAppHandlers()
        {
            // Reruns initialisation on request: each call builds a new service provider, reloads
            // settings and replaces every static service field, and the ServiceResult is sent back
            // as the reply.
            _connection.On<string, ServiceResult>("AppInit", data =>
            {
                return AppInit();
            });
        }

        /// <summary>
        /// Registers the Projection module's handlers to the connection object
        /// </summary>
        private static void InitProjectionHandlers()
        {
            _connection.On<string, ServiceResult>("LoadProjection", data =>
            {
                _logger.Info("Main(): ElectronCGI LoadProjection called.");
                // The raw string goes to LoadProjection without being parsed here, unlike in the
                // other projection handlers.
                var result = _projectionService.LoadProjection(data); _logger.Info("Main(): ElectronCGI LoadProjection completed.");
                return result;
            });

            _connection.On<string, ServiceResult>("SaveProjection", data =>
            {
                _logger.Info("Main(): ElectronCGI SaveProjection called.");

                // Expects a JSON object with a filePath string and a data object holding the
                // projection, e.g. {"filePath": "...", "data": {...}}; a missing key makes the
                // indexer return null, and the following ToString or ToObject call throws.
                Newtonsoft.Json.Linq.JObject payload_json = Newtonsoft.Json.Linq.JObject.Parse(data);
                string filePath = payload_json["filePath"].ToString();                
                var projectionModel = payload_json["data"].ToObject<ProjectionModel>();

                // SetIonTypes runs on every deserialized ProjectionModel before it reaches a
                // service, here and in the handlers below.
                projectionModel.SetIonTypes();
                return _projectionService.SaveProjection(filePath, projectionModel);
            });

            _connection.On<string, ServiceResult>("CalculateRawWater", data =>
            {
                _logger.Info("Main(): ElectronCGI CalculateRawWater called.");

                // Here the whole payload is the projection itself, with no wrapper object.
                ProjectionModel model = JsonConvert.DeserializeObject<ProjectionModel>(data);
                model.SetIonTypes();

                return _rawWaterService.Calculate(model);
            });

            _connection.On<string, ServiceResult>("AutoBalanceRawWater", data =>
            {
                   _logger.Info("Main(): ElectronCGI AutoBalanceRawWater called.");

                ProjectionModel model = JsonConvert.DeserializeObject<ProjectionModel>(data);
                model.SetIonTypes();

                return _rawWaterService.AutoBalance(model);
            });

            _connection.On<string, ServiceResult>("InitDesignCalculation", data =>
            {
                    _logger.Info("Main(): ElectronCGI InitDesignCalculation called.");

                ProjectionModel model = JsonConvert.DeserializeObject<ProjectionModel>(data);
                model.SetIonTypes();

                return _designCalculationService.Init(model);
            });

            _connection.On<string, ServiceResult>("CalcDesignCalculation", data =>
            {
                _logger.Info("Main(): ElectronCGI CalcDesignCalculation called.");
                // Logs the full payload at Info level, so the log holds the complete projection
                // JSON for each calculation.
                _logger.Info(data);

                ProjectionModel model = JsonConvert.DeserializeObject<ProjectionModel>(data);
                model.SetIonTypes();

                var result = _designCalculationService.Calc(model); _logger.Info("Main(): ElectronCGI CalcDesignCalculation completed.");
                    return result;
            });
        }

        private static void InitReportHandlers()
        {
            _connection.On<string, ServiceResult>("SaveReport", data => 
            {
                _logger.Info("Main(): ElectronCGI SaveReport called.");

                // The payload deserializes straight into ReportModel; no ion-type step follows,
                // unlike the projection handlers.
                ReportModel model = JsonConvert.DeserializeObject<ReportModel>(data);

                var result = _reportService.SaveReport(model); _logger.Info("Main(): ElectronCGI SaveReport completed.");

                return result;
            });
        }

        /// <summary>
        /// Registers the Settings module's handlers to the connection object
        /// </summary>
        private static void InitSettingHandlers()
        {
            // Replies with the current Settings as a JSON string rather than a ServiceResult; the
            // incoming data is ignored.
            _connection.On<string, string>("GetSettings", data =>
            {
                _logger.Info("Main(): ElectronCGI GetSettings called.");
                return JsonConvert.SerializeObject(_settingsService.Settings);
            });

            _connection.On<string, ServiceResult>("PostSettings", data =>
            {

                _logger.Info("Main(): ElectronCGI PostSettings called.");
                // Every backslash is doubled before parsing, so a raw Windows path survives JSON
                // escaping; e.g. text holding C:\logs becomes C:\\logs and parses back to C:\logs.
                IDictionary<string, string> settings = JsonConvert.DeserializeObject<IDictionary<string, string>>(data.Replace("\\", "\\\\"));
                // SetSetting receives the whole key/value map in one call, and its ServiceResult
                // is the reply.
                return _settingsService.SetSetting(settings);
            });
        }

        /// <summary>
        /// Registers the Test module's handlers to the connection object
        /// </summary>
        private static void InitTestHandlers()
        {
            // Handler(s) for the ping test
            _connection.On<string, string>("Ping", data =>
            {
                _logger.Info("Main(): ElectronCGI Ping called.");
                // Touches no service or setting; the reply only echoes data with the local time,
                // e.g. data "UI" gives "Hi UI! It is " followed by the current time.
                return $"Hi {data}! It is {DateTime.Now}";
            });
        }
    }
}
