/*
 * Saves and loads projection files through the program, using a file in the temporary profile
 * folder. It checks what a save keeps, what LoadProjection returns, and what a failed save or a
 * missing file leaves behind.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using Xunit;

namespace ServiceApp.Tests
{
    public class ProjectionTests
    {
        [Fact]
        public void SaveProjection_WritesTheInputs_AndLoadProjectionReadsThemBack()
        {
            using (var app = new ServiceAppProcess())
            {
                var path = Path.Combine(app.Profile, "sample.json");
                var payload = new JObject { ["filePath"] = path, ["data"] = Sample.Projection() };

                Assert.Equal(0, (int)app.Result("SaveProjection", payload.Arg())["Result"]);

                var saved = JObject.Parse(File.ReadAllText(path));
                // The saved file gains AppVersion and drops VPPM, VCacO3, VMilli and the CalcData
                // of each pass.
                Assert.Equal("1.0.0.0", (string)saved["AppVersion"]);
                Assert.Null(saved["VPPM"]);
                Assert.Null(saved["VCacO3"]);
                Assert.Null(saved["VMilli"]);
                Assert.Null(saved["Pass"][0]["CalcData"]);
                Assert.Null(saved["Pass"][1]["CalcData"]);

                // LoadProjection takes the bare path as its argument; 150 and 8040-BW-400 are the
                // sample's sodium and its second stage model.
                var loaded = app.Result("LoadProjection", path);
                Assert.Equal(0, (int)loaded["Result"]);
                Assert.Equal(150.0, (double)loaded["Data"]["Ions"][2]["Value"]);
                Assert.Equal("8040-BW-400", (string)loaded["Data"]["Pass"][0]["StageData"][1]["Model"]);
            }
        }

        [Fact]
        public void SaveProjection_Failing_LeavesTheEarlierFile()
        {
            using (var app = new ServiceAppProcess())
            {
                var path = Path.Combine(app.Profile, "sample.json");
                app.Result("SaveProjection", new JObject { ["filePath"] = path, ["data"] = Sample.Projection() }.Arg());
                var earlier = File.ReadAllText(path);
                var onePass = Sample.Projection();
                ((JArray)onePass["Pass"]).RemoveAt(1);

                var result = app.Result("SaveProjection", new JObject { ["filePath"] = path, ["data"] = onePass }.Arg());

                Assert.Equal(2, (int)result["Result"]);
                // The file still holds the text of the first save, so a failed save does not
                // overwrite the earlier file.
                Assert.Equal(earlier, File.ReadAllText(path));
            }
        }

        [Fact]
        public void LoadProjection_MissingFile_AnswersError()
        {
            using (var app = new ServiceAppProcess())
            {
                var result = app.Result("LoadProjection", Path.Combine(app.Profile, "missing.json"));

                Assert.Equal(2, (int)result["Result"]);
                // Data is present as a JSON null, not left out of the answer.
                Assert.Equal(JTokenType.Null, result["Data"].Type);
            }
        }
    }
}
