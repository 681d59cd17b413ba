// Stand-in for the ElectronCgi.DotNet NuGet package, which the registry here does not serve.
// It speaks the wire format of the npm client electron-cgi 1.0.6: each message is one JSON object
// followed by a tab character, requests on standard input and answers on standard output.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ElectronCgi.DotNet
{
    public class Connection
    {
        private readonly Dictionary<string, Func<JToken, object>> _handlers = new Dictionary<string, Func<JToken, object>>();
        private readonly string _logFilePath;

        internal Connection(string logFilePath)
        {
            if (logFilePath != null)
            {
                // The caller may give a Windows path; both separators are taken as folder separators.
                _logFilePath = Path.GetFullPath(logFilePath.Replace('\\', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
            }
        }

        /// <summary>
        /// Registers the handler for the requests named requestType. Their argument arrives as JSON and is
        /// deserialized into TRequestArgs; a string parameter gets a value that is not a JSON string as its
        /// JSON text, so a request sent without an argument ({}) still reaches it.
        /// </summary>
        public void On<TRequestArgs, TResponseArgs>(string requestType, Func<TRequestArgs, TResponseArgs> handler)
        {
            _handlers[requestType] = args =>
            {
                if (typeof(TRequestArgs) == typeof(string) && args.Type != JTokenType.String)
                {
                    return handler((TRequestArgs)(object)args.ToString(Formatting.None));
                }

                return handler(args.ToObject<TRequestArgs>());
            };
        }

        /// <summary>
        /// Answers requests one at a time until standard input closes.
        /// </summary>
        public void Listen()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            var message = new StringBuilder();
            int c;

            while ((c = input.Read()) != -1)
            {
                if (c != '\t')
                {
                    message.Append((char)c);
                    continue;
                }

                Log("Received: " + message);
                var answer = Answer(JObject.Parse(message.ToString()));
                message.Clear();

                if (answer != null)
                {
                    var json = answer.ToString(Formatting.None);
                    Log("Sent: " + json);
                    output.Write(json + "\t");
                }
            }

            Log("Standard input closed.");
        }

        private JObject Answer(JObject message)
        {
            if ((string)message["type"] != "REQUEST")
            {
                return null;
            }

            var request = (JObject)message["request"];
            var id = (string)request["id"];
            var type = (string)request["type"];

            if (!_handlers.TryGetValue(type, out var handler))
            {
                Log($"No handler is registered for '{type}'.");
                return null;
            }

            try
            {
                var result = handler(JToken.Parse((string)request["args"]));

                return new JObject
                {
                    ["type"] = "RESPONSE",
                    ["response"] = new JObject { ["id"] = id, ["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result) }
                };
            }
            catch (Exception ex)
            {
                Log($"Handler for '{type}' threw: {ex}");

                return new JObject
                {
                    ["type"] = "ERROR",
                    ["requestId"] = id,
                    ["error"] = JsonConvert.SerializeObject(ex)
                };
            }
        }

        private void Log(string line)
        {
            if (_logFilePath != null)
            {
                File.AppendAllText(_logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
    }
}
