/*
 * Checks the program's start-up and its basic requests, each in a new process on a fresh profile.
 * It covers the version switch, the files written under the profile's AppData folder, Ping,
 * GetSettings and AppInit.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace ServiceApp.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Version_PrintsTheAssemblyVersionAndEnds()
        {
            using (var app = new ServiceAppProcess(null, "--version"))
            {
                Assert.EndsWith("Application Version: 1.0.0.0", app.Exit().Trim());
            }
        }

        [Fact]
        public void StartUp_WritesDefaultSettingsElementsAndTheDaysLog()
        {
            using (var app = new ServiceAppProcess())
            {
                // Start-up writes nothing to standard output, so Exit returns an empty string.
                Assert.Equal("", app.Exit());

                var settings = JObject.Parse(File.ReadAllText(Path.Combine(app.AppFolder, "settings.json")));
                Assert.Equal("Info", (string)settings["LogLevel"]);
                Assert.Equal(5, (int)settings["LogRetentionDays"]);
                Assert.Equal(10, (int)settings["IterationTimeoutSeconds"]);
                // The element catalogue is kept out of settings.json; it is stored in
                // elements.json, which holds 13 models.
                Assert.Null(settings["Elements"]);

                var elements = JObject.Parse(File.ReadAllText(Path.Combine(app.AppFolder, "elements.json")));
                Assert.Equal(13, elements.Count);
                Assert.True(File.Exists(Path.Combine(app.LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log")));
            }
        }

        [Fact]
        public void Ping_AnswersTheNameAndTheTime()
        {
            using (var app = new ServiceAppProcess())
            {
                var answer = (string)app.Result("Ping", "Ana");

                Assert.StartsWith("Hi Ana! It is ", answer);
                // The time follows the greeting in the current culture's format. A minute either
                // way allows for start-up and the clock reading.
                var time = DateTime.Parse(answer.Substring("Hi Ana! It is ".Length), CultureInfo.CurrentCulture);
                Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void GetSettings_AnswersTheSettingsWithTheElementCatalogue()
        {
            using (var app = new ServiceAppProcess())
            {
                // GetSettings answers with a JSON string rather than an object, so the string is
                // parsed again.
                var settings = JObject.Parse((string)app.Result("GetSettings", new JObject()));

                Assert.Equal("1.0.0.0", (string)settings["AppVersion"]);
                Assert.Equal(Path.Combine(app.Profile, "Documents"), (string)settings["LastSavePath"]);
                Assert.Equal(13, ((JObject)settings["Elements"]).Count);
                Assert.Equal(400.0, (double)settings["Elements"]["8040-BW-400"]["area"]);
            }
        }

        [Fact]
        public void AppInit_RunsStartUpAgainAnswersSuccessAndKeepsLogging()
        {
            using (var app = new ServiceAppProcess())
            {
                Assert.Equal(0, (int)app.Result("AppInit", new JObject())["Result"]);
                app.Result("Ping", "Ana");

                var log = app.Log;
                Assert.DoesNotContain("FATAL", log);
                Assert.Contains("DeleteExpiredLogs(): Success", log);
                // Comparing last positions shows a Ping line written after the latest AppInit
                // entry, so logging still works once start-up has run again.
                Assert.True(log.LastIndexOf("Ping called") > log.LastIndexOf("AppInit(): Entered"), "Nothing was logged after AppInit.");
            }
        }
    }
}
