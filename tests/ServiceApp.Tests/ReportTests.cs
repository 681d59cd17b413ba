/*
 * Checks SaveReport in a new process. A small PDF byte array is sent base64-encoded behind a data
 * URL prefix and must be written to disk byte for byte. Writing into a folder that does not exist
 * must answer Result 2.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace ServiceApp.Tests
{
    public class ReportTests
    {
        private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n");

        [Fact]
        public void SaveReport_WritesTheDecodedBytes()
        {
            using (var app = new ServiceAppProcess())
            {
                var path = Path.Combine(app.Profile, "report.pdf");
                var report = new JObject { ["FilePath"] = path, ["Data"] = "data:application/pdf;base64," + Convert.ToBase64String(Pdf) };

                Assert.Equal(0, (int)app.Result("SaveReport", report.Arg())["Result"]);
                Assert.Equal(Pdf, File.ReadAllBytes(path));
            }
        }

        [Fact]
        public void SaveReport_IntoAMissingFolder_AnswersError()
        {
            using (var app = new ServiceAppProcess())
            {
                // The folder named missing is not created under the profile, so the write cannot
                // succeed.
                var report = new JObject { ["FilePath"] = Path.Combine(app.Profile, "missing", "report.pdf"), ["Data"] = Convert.ToBase64String(Pdf) };

                Assert.Equal(2, (int)app.Result("SaveReport", report.Arg())["Result"]);
            }
        }
    }
}
