// A stand-in for the cloud's tag and message HTTP APIs. It answers the calls the tags and topic
// publishers make, keeps what they send in memory per API key, and prints a line per change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Cloud
{
    /// <summary>A tag definition as last sent to update-tags.</summary>
    public sealed record CloudTag(string Path, string Type, bool CollectAggregates,
        IReadOnlyList<string> Keywords, IReadOnlyDictionary<string, string> Properties);

    /// <summary>The latest value of a path, as sent (timestamp kept as the ISO 8601 text).</summary>
    public sealed record CloudValue(string Value, string Timestamp);

    /// <summary>
    /// In-process HTTP server on http://127.0.0.1:port/. Every request needs an accepted
    /// X-NI-API-Key header (else 401); each key has its own store. Tag paths are compared
    /// ignoring case. Change lines go to <c>log</c>; a null log (the default) prints nothing.
    /// </summary>
    public sealed class CloudServer : IDisposable
    {
        public const string ApiKeyHeader = "X-NI-API-Key";

        private sealed class Store
        {
            public readonly Dictionary<string, CloudTag> Tags = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, CloudValue> Values = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, List<string>> Selections = new();
            public readonly HashSet<string> Tokens = new();
            public readonly List<(string Topic, string Message)> Messages = new();
        }

        private static readonly JsonSerializerSettings ReadSettings = new() { DateParseHandling = DateParseHandling.None };
        private readonly object _lock = new();
        private readonly Dictionary<string, Store> _stores;
        private readonly TextWriter _log;
        private readonly HttpListener _listener = new();
        private Task _loop;

        public CloudServer(int port, IEnumerable<string> apiKeys, TextWriter log = null)
        {
            _stores = apiKeys.Distinct().ToDictionary(k => k, _ => new Store());
            _log = log;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            _loop = Task.Run(AcceptLoopAsync);
        }

        public void Stop()
        {
            if (_loop == null) return;
            _listener.Close();
            try { _loop.Wait(); } catch (AggregateException) { }
            _loop = null;
        }

        public void Dispose() => Stop();

        public IReadOnlyDictionary<string, CloudTag> Tags(string apiKey)
        {
            lock (_lock) return new Dictionary<string, CloudTag>(_stores[apiKey].Tags, StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyDictionary<string, CloudValue> Values(string apiKey)
        {
            lock (_lock) return new Dictionary<string, CloudValue>(_stores[apiKey].Values, StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyList<(string Topic, string Message)> Messages(string apiKey)
        {
            lock (_lock) return _stores[apiKey].Messages.ToList();
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var (status, body) = Route(context.Request);
                response.StatusCode = status;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    response.ContentType = "application/json";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (JsonException) { response.StatusCode = 400; }
            catch (Exception e) { response.StatusCode = 500; Log("error " + e.Message); }
            try { response.Close(); } catch (Exception) { }
        }

        private (int, JToken) Route(HttpListenerRequest request)
        {
            var key = request.Headers[ApiKeyHeader];
            Store store;
            lock (_lock)
            {
                if (key == null || !_stores.TryGetValue(key, out store)) return (401, null);
            }
            var parts = request.Url.AbsolutePath.Trim('/').Split('/');
            var method = request.HttpMethod;
            var route = string.Join("/", parts);

            if (method == "GET" && route == "nitag/v2/tags") return GetTags(store, request.QueryString["take"]);
            if (method == "POST" && route == "nitag/v2/update-tags") return UpdateTags(store, ReadJson(request));
            if (method == "POST" && route == "nitag/v2/update-current-values") return UpdateValues(store, ReadJson(request));
            if (method == "POST" && route == "nitag/v2/selections") return CreateSelection(store, ReadJson(request));
            if (method == "DELETE" && parts.Length == 5 && route.StartsWith("nitag/v2/selections/") && parts[4] == "tags")
                return DeleteSelectionTags(store, parts[3]);
            if (method == "POST" && route == "nimessage/v1/sessions") return CreateSession(store);
            if (method == "POST" && parts.Length == 5 && route.StartsWith("nimessage/v1/sessions/") && parts[4] == "messages")
                return PostMessage(store, parts[3], ReadJson(request));
            return (404, null);
        }

        private (int, JToken) GetTags(Store store, string take)
        {
            lock (_lock)
            {
                // Only the take query parameter is read; the real tags endpoint also takes skip
                // and path filters, so here every call starts from the first stored tag and lists
                // all paths.
                int count = int.TryParse(take, out var n) && n >= 0 ? n : int.MaxValue;
                var tags = store.Tags.Values.Take(count).Select(t => JObject.FromObject(new
                {
                    path = t.Path, type = t.Type, collectAggregates = t.CollectAggregates,
                    keywords = t.Keywords, properties = t.Properties,
                }));
                return (200, new JObject { ["tags"] = new JArray(tags), ["totalCount"] = store.Tags.Count });
            }
        }

        private (int, JToken) UpdateTags(Store store, JToken body)
        {
            lock (_lock)
            {
                foreach (var t in body["tags"] ?? new JArray())
                {
                    var tag = new CloudTag((string)t["path"], t["type"]?.ToString(), (bool?)t["collectAggregates"] ?? false,
                        t["keywords"]?.ToObject<List<string>>() ?? new List<string>(),
                        t["properties"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>());
                    store.Tags[tag.Path] = tag;
                    Log($"tag defined {tag.Path} {tag.Type} keywords=[{string.Join(",", tag.Keywords)}] " +
                        $"properties={{{string.Join(",", tag.Properties.Select(p => p.Key + "=" + p.Value))}}}");
                }
            }
            return (200, null);
        }

        private (int, JToken) UpdateValues(Store store, JToken body)
        {
            lock (_lock)
            {
                foreach (var update in body)
                {
                    var last = (update["updates"] as JArray)?.LastOrDefault();
                    if (last == null) continue;
                    var path = (string)update["path"];
                    var value = new CloudValue(last["value"]?.ToString(), last["timestamp"]?.ToString());
                    store.Values[path] = value;
                    Log($"value {path} = {value.Value}");
                }
            }
            return (200, null);
        }

        private (int, JToken) CreateSelection(Store store, JToken body)
        {
            var id = (string)body["id"] ?? Guid.NewGuid().ToString();
            lock (_lock) store.Selections[id] = body["searchPaths"]?.ToObject<List<string>>() ?? new List<string>();
            return (200, new JObject { ["id"] = id });
        }

        private (int, JToken) DeleteSelectionTags(Store store, string id)
        {
            lock (_lock)
            {
                if (!store.Selections.TryGetValue(id, out var searchPaths)) return (404, null);
                var patterns = searchPaths.Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)).ToList();
                var paths = store.Tags.Keys.Concat(store.Values.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(p => patterns.Any(r => r.IsMatch(p))).ToList();
                foreach (var path in paths)
                {
                    store.Tags.Remove(path);
                    store.Values.Remove(path);
                    Log($"tag deleted {path}");
                }
            }
            return (200, null);
        }

        private (int, JToken) CreateSession(Store store)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (_lock) store.Tokens.Add(token);
            return (200, new JObject { ["token"] = token });
        }

        private (int, JToken) PostMessage(Store store, string token, JToken body)
        {
            lock (_lock)
            {
                if (!store.Tokens.Contains(token)) return (404, null);
                var topic = (string)body["topic"];
                var message = (string)body["message"];
                store.Messages.Add((topic, message));
                Log($"message {topic}: {message}");
            }
            return (200, null);
        }

        private static JToken ReadJson(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            return JsonConvert.DeserializeObject<JToken>(text, ReadSettings) ?? throw new JsonSerializationException("empty body");
        }

        private void Log(string line)
        {
            if (_log == null) return;
            lock (_log) _log.WriteLine(line);
        }
    }
}
