// Stand-in for the cloud API that commands the cash desk (the vendor's server cannot be had here). Only what the
// program calls: it hands out queued commands, each once, records the results the cash desk posts, offers an
// update zip and the fiscalization forms it was given. Commands come from QueueCommand or from *.json files dropped
// into <folder>/commands; each posted result is kept in Results and written to <folder>/results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudApi
{
    public class CloudApiServer : IDisposable
    {
        private const string GetCommandsPath = "/api/devices/officeKKT/getCommands";
        private const string CommandsPath = "/api/devices/officeKKT/commands";
        private const string UpdatePath = "/v3/download/";
        private const string DownloadPath = "/download/";
        private const string FiscalizationPath = "/api/devices/officeKKT/fiscalization/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token;
        private readonly string _folder;
        private readonly object _lock = new object();
        private readonly Queue<JToken> _commands = new Queue<JToken>();
        private readonly List<JObject> _results = new List<JObject>();
        private readonly Dictionary<string, JObject> _forms = new Dictionary<string, JObject>();
        private string _updateFile;
        private string _updateVersion;

        public CloudApiServer(int port, string token, string folder)
        {
            _token = token;
            _folder = folder;
            Url = $"http://127.0.0.1:{port}/";
            Directory.CreateDirectory(Path.Combine(folder, "commands"));
            Directory.CreateDirectory(Path.Combine(folder, "results"));
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Url { get; }

        /// <summary>Commands handed out so far.</summary>
        public int ServedCommands { get; private set; }

        /// <summary>Requests refused for a wrong token.</summary>
        public int RefusedRequests { get; private set; }

        /// <summary>While reset, a download of the update waits.</summary>
        public ManualResetEventSlim DownloadGate { get; } = new ManualResetEventSlim(true);

        public List<JObject> Results
        {
            get { lock (_lock) return _results.ToList(); }
        }

        public int QueuedCommands
        {
            get { lock (_lock) return _commands.Count; }
        }

        public void QueueCommand(string json)
        {
            lock (_lock)
                _commands.Enqueue(JToken.Parse(json));
        }

        /// <summary>Offers the zip as the program's update of the given version.</summary>
        public void SetUpdate(string version, string zipFile)
        {
            _updateVersion = version;
            _updateFile = zipFile;
        }

        /// <summary>Offers the fiscalization form under its id.</summary>
        public void SetForm(string id, string json)
        {
            lock (_lock)
                _forms[id] = JObject.Parse(json);
        }

        /// <summary>The result posted for the command, waiting for it up to the timeout.</summary>
        public JObject WaitForResult(Guid id, TimeSpan timeout)
        {
            var until = DateTime.Now + timeout;
            while (true)
            {
                var result = Results.LastOrDefault(r => (Guid?)r["id"] == id);
                if (result != null || DateTime.Now > until)
                    return result;
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            DownloadGate.Set();
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            Handle(context);
                        }
                        catch (ObjectDisposedException)
                        {
                            // The listener has answered the request itself (411 for a POST without a length).
                        }
                    });
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            using (var response = context.Response)
            {
                try
                {
                    if (request.Headers["X-Api-Authorization"] != _token
                        || path.StartsWith(UpdatePath) && path.Substring(UpdatePath.Length) != _token)
                    {
                        lock (_lock)
                            RefusedRequests++;
                        response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    }
                    else if (request.HttpMethod == "POST" && path == GetCommandsPath)
                    {
                        Reply(response, TakeCommands());
                    }
                    else if (request.HttpMethod == "POST" && path == CommandsPath)
                    {
                        string body;
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                            body = reader.ReadToEnd();
                        Record(JObject.Parse(body)["results"] as JArray);
                        Reply(response, TakeCommands());
                    }
                    else if (request.HttpMethod == "GET" && path.StartsWith(UpdatePath))
                    {
                        Reply(response, _updateFile == null
                            ? new JObject()
                            : new JObject { ["version"] = _updateVersion, ["downloadLink"] = Url.TrimEnd('/') + DownloadPath + Path.GetFileName(_updateFile) });
                    }
                    else if (request.HttpMethod == "GET" && _updateFile != null && path == DownloadPath + Path.GetFileName(_updateFile))
                    {
                        DownloadGate.Wait();
                        var zip = File.ReadAllBytes(_updateFile);
                        response.ContentType = "application/zip";
                        response.ContentLength64 = zip.Length;
                        response.OutputStream.Write(zip, 0, zip.Length);
                    }
                    else if (request.HttpMethod == "GET" && path.StartsWith(FiscalizationPath) && TryGetForm(path.Substring(FiscalizationPath.Length), out var form))
                    {
                        Reply(response, form);
                    }
                    else
                    {
                        response.StatusCode = (int)HttpStatusCode.NotFound;
                    }
                }
                catch (Exception ex) when (!(ex is ObjectDisposedException))
                {
                    Console.Error.WriteLine(ex);
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
            }
        }

        private JObject TakeCommands()
        {
            lock (_lock)
            {
                foreach (var file in Directory.GetFiles(Path.Combine(_folder, "commands"), "*.json").OrderBy(f => f))
                {
                    var json = JToken.Parse(File.ReadAllText(file));
                    foreach (var command in json is JArray array ? array.ToArray() : new[] { json })
                        _commands.Enqueue(command);
                    File.Delete(file);
                }

                var commands = new JArray(_commands.ToArray());
                ServedCommands += _commands.Count;
                _commands.Clear();
                return new JObject { ["result"] = commands };
            }
        }

        private bool TryGetForm(string id, out JObject form)
        {
            lock (_lock)
                return _forms.TryGetValue(id, out form);
        }

        private void Record(JArray results)
        {
            lock (_lock)
            {
                foreach (JObject result in results ?? new JArray())
                {
                    _results.Add(result);
                    File.WriteAllText(
                        Path.Combine(_folder, "results", $"{_results.Count:D4}-{result["id"]}.json"),
                        result.ToString(Formatting.Indented));
                }
            }
        }

        private static void Reply(HttpListenerResponse response, JObject json)
        {
            var body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
