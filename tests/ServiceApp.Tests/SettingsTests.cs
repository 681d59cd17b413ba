/*
 * Runs the service app as a separate process for each test and checks settings end to end. A
 * posted settings body is applied and written to settings.json in the app folder. A non-numeric
 * value gets result code 2 and leaves the file with its defaults. An invalid or empty settings
 * file is replaced with defaults at the next start-up.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using Xunit;

namespace ServiceApp.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void PostSettings_AppliesAndSavesTheValues()
        {
            using (var app = new ServiceAppProcess())
            {
                var result = app.Result("PostSettings", "{\"LastProjectionBy\":\"Ana\",\"IterationTimeoutSeconds\":\"20\"}");

                Assert.Equal(0, (int)result["Result"]);
                var saved = JObject.Parse(File.ReadAllText(Path.Combine(app.AppFolder, "settings.json")));
                Assert.Equal("Ana", (string)saved["LastProjectionBy"]);
                Assert.Equal(20, (int)saved["IterationTimeoutSeconds"]);
                // GetSettings answers a JSON string, which is parsed again, so this shows the
                // posted value is also held by the running process, not only on disk.
                Assert.Equal("Ana", (string)JObject.Parse((string)app.Result("GetSettings", new JObject()))["LastProjectionBy"]);
            }
        }

        [Fact]
        public void PostSettings_NonNumber_AnswersErrorAndSavesNothing()
        {
            using (var app = new ServiceAppProcess())
            {
                var result = app.Result("PostSettings", "{\"LastProjectionBy\":\"Ana\",\"LogRetentionDays\":\"five\"}");

                Assert.Equal(2, (int)result["Result"]);
                var saved = JObject.Parse(File.ReadAllText(Path.Combine(app.AppFolder, "settings.json")));
                // The whole post is refused, so even the valid LastProjectionBy in the same body
                // is not saved.
                Assert.Equal(5, (int)saved["LogRetentionDays"]);
                Assert.Null((string)saved["LastProjectionBy"]);
            }
        }

        [Theory]
        [InlineData("{\"LogLevel\":\"Loud\",\"LogRetentionDays\":0,\"IterationTimeoutSeconds\":-1,\"LastSavePath\":\"\"}")]
        [InlineData("")]
        public void StartUp_PutsDefaultsInPlaceOfInvalidSettings(string settings)
        {
            using (var first = new ServiceAppProcess())
            {
                first.Exit();
                File.WriteAllText(Path.Combine(first.AppFolder, "settings.json"), settings);

                // Passing the first process's profile makes this start read the settings file
                // written above.
                using (var app = new ServiceAppProcess(first.Profile))
                {
                    app.Exit();
                    var saved = JObject.Parse(File.ReadAllText(Path.Combine(app.AppFolder, "settings.json")));
                    // The unknown level, zero days, negative timeout, empty path and the empty
                    // file must each come back as these defaults, with no FATAL entry in the log.
                    Assert.Equal("Info", (string)saved["LogLevel"]);
                    Assert.Equal(5, (int)saved["LogRetentionDays"]);
                    Assert.Equal(10, (int)saved["IterationTimeoutSeconds"]);
                    Assert.Equal(Path.Combine(app.Profile, "Documents"), (string)saved["LastSavePath"]);
                    Assert.DoesNotContain("FATAL", app.Log);
                }
            }
        }
    }
}
