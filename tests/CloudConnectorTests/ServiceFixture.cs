/*
 * Starts a MongoDB server and a cloud server, writes a CloudConnector.json config into a fresh
 * temporary directory, and starts the in-process ServiceHost with "-cc" and that directory.
 * Request sends one command line and splits the answer into a status and an optional JSON body.
 * HostProcess instead runs ServiceHost.dll through dotnet and talks to it over redirected standard
 * streams. ServiceCollection makes xunit share one ServiceFixture among all tests in the "service"
 * collection and run them one after another.
 */
using Newtonsoft.Json.Linq;
using Stubs.Cloud;
using Stubs.Mongo;
using Stubs.ServiceHost;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CloudConnectorTests
{
    /// <summary>
    /// The MongoDB and cloud stand-ins, and the one service that a test process can hold, composed and
    /// configured by the service host stand-in as the platform would.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string MongoPassword = "test-password";
        /// <summary>
        /// Written into the config as TopicPublisherBufferSize.
        /// </summary>
        public const int BufferSize = 5;
        /// <summary>
        /// Sixteen keys, "cloud-key-1" to "cloud-key-16", all known to the cloud the constructor
        /// starts.
        /// </summary>
        public static readonly string[] CloudKeys = Enumerable.Range(1, 16).Select(i => $"cloud-key-{i}").ToArray();

        private readonly StringWriter _output = new StringWriter();
        /// <summary>
        /// The host writes only through this synchronized wrapper around _output, so Output can
        /// read while the host writes.
        /// </summary>
        private readonly TextWriter _synchronizedOutput;

        public ServiceFixture()
        {
            Mongo = new MongoServer(0, "cloudconnector", MongoPassword);
            Mongo.Start();
            // Chosen once, so RestartCloud reuses the port and the written config stays valid.
            CloudPort = FreePort();
            RestartCloud(CloudKeys);
            ConfigDirectory = WriteConfig(Mongo.Port, CloudPort, "cloudconnector");
            _synchronizedOutput = TextWriter.Synchronized(_output);
            Host = new ServiceHost(_synchronizedOutput);
            // The constructor does not throw when Start reports false; the result is only kept in
            // Live.
            Live = Host.Start("-cc", ConfigDirectory);
        }

        public MongoServer Mongo { get; }
        public CloudServer Cloud { get; private set; }
        public int CloudPort { get; }
        public string ConfigDirectory { get; }
        public ServiceHost Host { get; }
        public bool Live { get; }

        /// <summary>What the host printed besides request answers: alarm lines.</summary>
        public string Output
        {
            get
            {
                // The synchronized writer locks itself while it writes.
                lock (_synchronizedOutput)
                {
                    return _output.ToString();
                }
            }
        }

        /// <summary>A new cloud on the same port: it knows only these keys and none of the old tokens.</summary>
        public void RestartCloud(params string[] keys)
        {
            // Cloud is still null when the constructor makes the first call.
            Cloud?.Stop();
            Cloud = new CloudServer(CloudPort, keys);
            Cloud.Start();
        }

        public (HttpStatusCode Status, JToken Body) Request(string line, string apiKey = null)
        {
            var answer = Host.Execute(line, apiKey);
            var space = answer.IndexOf(' ');
            // For example, "201 {"id":"x"}" has its space at index 3, giving status 201 and a body
            // parsed from index 4. "204" has no space, giving a null body.
            var status = (HttpStatusCode)int.Parse(space < 0 ? answer : answer.Substring(0, space));
            return (status, space < 0 ? null : JToken.Parse(answer.Substring(space + 1)));
        }

        public string CreateSession(string name, string cloudKey)
        {
            var (status, body) = Request($"CreateCloudSession {{\"name\":\"{name}\",\"apiKey\":\"{cloudKey}\"}}");
            Assert.Equal(HttpStatusCode.Created, status);
            return (string)body["id"];
        }

        /// <summary>
        /// Polls every 50 ms and fails the test through Assert once 20 seconds have passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a port. The listener is then stopped and the port
            // released, so only its number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string WriteConfig(int mongoPort, int cloudPort, string database, bool withAllowListedKey = true)
        {
            // Tag and message APIs both point at the one cloud port. Mongo.Port is the only Mongo
            // value that varies between calls besides the database name.
            var section = new JObject
            {
                ["TopicPublisherBufferSize"] = BufferSize.ToString(),
                ["TagApiBaseAddress"] = $"http://127.0.0.1:{cloudPort}",
                ["MessageApiBaseAddress"] = $"http://127.0.0.1:{cloudPort}",
                ["Mongo.Host"] = "127.0.0.1",
                ["Mongo.Port"] = mongoPort.ToString(),
                ["Mongo.User"] = "cloudconnector",
                ["Mongo.Password"] = MongoPassword,
                ["Mongo.Database"] = database,
            };
            if (withAllowListedKey)
            {
                // Without this entry the service reports InvalidConfiguration at startup, as
                // ProcessTests checks.
                section["WhitelistedApiKey"] = "test-service-key";
            }
            // Each call makes a new directory, so the configs of different hosts never overwrite
            // one another.
            var directory = Directory.CreateTempSubdirectory("cloudconnector-").FullName;
            File.WriteAllText(Path.Combine(directory, "CloudConnector.json"), new JObject { ["CloudConnector"] = section }.ToString());
            return directory;
        }

        public void Dispose()
        {
            Host.Dispose();
            Cloud.Stop();
            Mongo.Stop();
        }
    }

    /// <summary>The service host run as its own process, as a person runs it, with the same config.</summary>
    public sealed class HostProcess
    {
        private readonly Process _process;
        private readonly Task<string> _errors;

        public HostProcess(string configDirectory)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ServiceHost.dll"));
            start.ArgumentList.Add("-cc");
            start.ArgumentList.Add(configDirectory);
            _process = Process.Start(start);
            // Standard error is drained from the start. Otherwise a full error pipe could block
            // the process while the test reads standard output.
            _errors = _process.StandardError.ReadToEndAsync();
        }

        /// <summary>Types one request and gives its answer line, passing over alarm lines.</summary>
        public (HttpStatusCode Status, JToken Body) Ask(string line)
        {
            _process.StandardInput.WriteLine(line);
            string answer;
            // Skips every line that is not three digits followed by a space or the line end. A
            // null at the end of output fails the next assertion.
            while ((answer = _process.StandardOutput.ReadLine()) != null && !Regex.IsMatch(answer, "^[0-9]{3}( |$)"))
            {
            }
            Assert.NotNull(answer);
            // "204" is only three characters long and gives a null body. "200 {...}" has its JSON
            // parsed from index 4.
            return ((HttpStatusCode)int.Parse(answer.Substring(0, 3)), answer.Length > 4 ? JToken.Parse(answer.Substring(4)) : null);
        }

        /// <summary>Ends the input and gives the exit code, the rest of the output and the trace.</summary>
        public (int ExitCode, string Output, string Trace) Exit()
        {
            // Closing standard input ends the host's command loop. Reading output to the end
            // before WaitForExit keeps a full output pipe from stalling the exit.
            _process.StandardInput.Close();
            var output = _process.StandardOutput.ReadToEnd();
            Assert.True(_process.WaitForExit(60000), "the service host did not exit");
            return (_process.ExitCode, output, _errors.Result);
        }
    }

    [CollectionDefinition(Name)]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
        /// <summary>
        /// Tests join the shared fixture through [Collection(ServiceCollection.Name)].
        /// </summary>
        public const string Name = "service";
    }
}
