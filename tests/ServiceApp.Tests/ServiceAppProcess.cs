using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ServiceApp.Tests
{
    /// <summary>
    /// Starts the built program (ServiceApp.dll) with userprofile and UserProfile set to a profile folder,
    /// a fresh temporary one unless given, and talks to it over standard input and output as the npm
    /// client electron-cgi does.
    /// </summary>
    internal sealed class ServiceAppProcess : IDisposable
    {
        private readonly Process _process;
        private int _nextId;

        public string Profile { get; }
        public string AppFolder => AppFolderIn(Profile);
        public string LogFolder => Path.Combine(AppFolder, "Logs");

        /// <summary>
        /// Every *.log file in the program's log folder, oldest name first.
        /// </summary>
        public string Log => string.Concat(Directory.GetFiles(LogFolder, "*.log").OrderBy(f => f).Select(ReadShared));

        public ServiceAppProcess(string profile = null, params string[] arguments)
        {
            Profile = profile ?? Directory.CreateTempSubdirectory("serviceapp-").FullName;

            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ServiceApp.dll"));
            foreach (var argument in arguments)
                info.ArgumentList.Add(argument);
            info.Environment["userprofile"] = Profile;
            info.Environment["UserProfile"] = Profile;

            _process = Process.Start(info);
        }

        /// <summary>
        /// Sends one request, its argument JSON-encoded as the npm client does, and returns the message
        /// that answers it.
        /// </summary>
        public JObject Send(string type, object args)
        {
            var request = new JObject
            {
                ["type"] = "REQUEST",
                ["request"] = new JObject { ["type"] = type, ["id"] = (++_nextId).ToString(), ["args"] = JsonConvert.SerializeObject(args) }
            };
            _process.StandardInput.Write(request.ToString(Formatting.None) + "\t");
            _process.StandardInput.Flush();

            var read = Task.Run(() =>
            {
                var message = new StringBuilder();
                int c;
                while ((c = _process.StandardOutput.Read()) != '\t')
                {
                    if (c == -1)
                        throw new EndOfStreamException("The program closed its output.");
                    message.Append((char)c);
                }
                return JObject.Parse(message.ToString());
            });
            if (!read.Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException($"No answer to {type}.");

            return read.Result;
        }

        /// <summary>
        /// The result of a request that is answered with a RESPONSE.
        /// </summary>
        public JToken Result(string type, object args)
        {
            var message = Send(type, args);
            Assert.Equal("RESPONSE", (string)message["type"]);
            return message["response"]["result"];
        }

        /// <summary>
        /// Closes standard input, waits for the program to end and returns what else it wrote.
        /// </summary>
        public string Exit()
        {
            _process.StandardInput.Close();
            var rest = _process.StandardOutput.ReadToEnd();
            Assert.True(_process.WaitForExit(60000), "The program did not end when its input closed.");
            return rest;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }

        /// <summary>
        /// The program's folder under the profile's AppData/Local, which holds settings.json after start-up.
        /// </summary>
        public static string AppFolderIn(string profile)
        {
            return Directory.GetDirectories(Path.Combine(profile, "AppData", "Local"))
                .Single(folder => File.Exists(Path.Combine(folder, "settings.json")));
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
