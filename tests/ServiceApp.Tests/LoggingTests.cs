/*
 * Checks how settings steer the program's NLog output. Each start-up test runs the program once to
 * post settings, then starts it again on the same profile so those settings are loaded, and
 * afterwards reads the log files. The last test calls LogService directly, writing to an in-memory
 * NLog target.
 */
using NLog;
using NLog.Targets;
using ServiceApp.Models;
using ServiceApp.Services;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ServiceApp.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Starts the program once to post the settings, so that the next start-up reads them.
        /// </summary>
        private static string ProfileWithSettings(string settings)
        {
            using (var app = new ServiceAppProcess())
            {
                Assert.Equal(0, (int)app.Result("PostSettings", settings)["Result"]);
                // Exit lets the first process finish before its profile is handed to the next one.
                app.Exit();
                return app.Profile;
            }
        }

        [Fact]
        public void LogLevelWarn_StopsInfoLinesAfterStartUp()
        {
            using (var app = new ServiceAppProcess(ProfileWithSettings("{\"LogLevel\":\"Warn\"}")))
            {
                app.Result("Ping", "Ana");
                app.Exit();

                // The start-up line is still written because Warn applies only once the settings
                // are loaded; later Info lines, such as Ping's, are dropped.
                Assert.Contains("LoadSettings(): Success", app.Log);
                Assert.DoesNotContain("Ping called", app.Log);
            }
        }

        [Fact]
        public void LogLevelDebug_DesignCalculationLogsItsValuesForEachPass()
        {
            var projection = Sample.Projection();
            projection["Pass"][0]["RecircFlow"] = 10;

            using (var app = new ServiceAppProcess(ProfileWithSettings("{\"LogLevel\":\"Debug\"}")))
            {
                var rawWater = app.Result("CalculateRawWater", projection.Arg())["Data"];
                app.Result("CalcDesignCalculation", rawWater.Arg());

                // Only lines carrying the DEBUG level field are counted, after the joined log
                // files are split on newlines.
                var lines = app.Log.Split('\n').Where(line => line.Contains("|DEBUG|")).ToList();
                Assert.Equal(2, lines.Count(line => line.Contains("|Entering Calc,")));
                Assert.Equal(6, lines.Count(line => line.Contains("|DebugOut,")));
            }
        }

        [Theory]
        [InlineData(10, true)]
        [InlineData(5, false)]
        public void StartUp_DeletesLogsOlderThanLogRetentionDays(int retentionDays, bool kept)
        {
            // LogRetentionDays is posted as a JSON string, not a number.
            var profile = ProfileWithSettings($"{{\"LogRetentionDays\":\"{retentionDays}\"}}");
            var oldLog = Path.Combine(ServiceAppProcess.AppFolderIn(profile), "Logs", "old.log");
            File.WriteAllText(oldLog, "old");
            // The last access time is set seven days back, so a ten-day retention keeps the file
            // and a five-day retention deletes it at start-up.
            File.SetLastAccessTime(oldLog, DateTime.Now.AddDays(-7));

            using (var app = new ServiceAppProcess(profile))
            {
                app.Exit();

                Assert.Equal(kept, File.Exists(oldLog));
            }
        }

        [Fact]
        public void LogValues_New_WritesTheNamesAsAVbStatementFirst()
        {
            var target = new MemoryTarget { Layout = "${message}" };
            // This replaces NLog's configuration for the whole test process, so LogValues writes
            // into the memory target.
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Debug).WriteTo(target));

            new LogService().LogValues(new ProjectionModel(), "Test", true);

            // The first message is one statement spread over several lines. It joins names with
            // commas, from section and fc022 on its first line to scpk(14) at its end.
            var statement = target.Logs[0].Split(Environment.NewLine);
            Assert.StartsWith("dataString = section & \",\" & fc022 & \",\" & ", statement[0]);
            Assert.EndsWith(" & \",\" & fco2", statement[0]);
            Assert.All(statement.Skip(1), line => Assert.StartsWith("dataString = dataString & \",\" & ", line));
            Assert.EndsWith("scpk(14)", statement.Last());
            Assert.Equal(3, target.Logs.Count);
            // The second of the three messages holds the values, beginning with the name Test.
            Assert.StartsWith("Test,0,0,", target.Logs[1]);
        }
    }
}
