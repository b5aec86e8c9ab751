/*
 * Runs the service host as a separate process against configs written by
 * ServiceFixture.WriteConfig. The first test expects startup to fail on configuration. The second
 * runs two processes in turn on one database, so the second must rebuild the state the first left.
 * The third calls CloudConnectorServiceDatabase.Initialize directly with a wrong MongoDB password.
 */
using NationalInstruments.Skyline.CloudConnector;
using NationalInstruments.Skyline.MessageBus;
using Stubs.Cloud;
using Stubs.Mongo;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace CloudConnectorTests
{
    /// <summary>Starts and restarts of the service, each in a service host process of its own.</summary>
    public class ProcessTests
    {
        [Fact]
        public void Start_WithoutTheAllowListedKey_ReportsInvalidConfiguration()
        {
            // With withAllowListedKey false, the WhitelistedApiKey entry is missing and the host
            // is expected to stop on configuration. That is why both ports are just free ports
            // that nothing listens on.
            var host = new HostProcess(ServiceFixture.WriteConfig(ServiceFixture.FreePort(), ServiceFixture.FreePort(), "unused", withAllowListedKey: false));

            // Exit closes standard input and waits. The error line is expected on standard output,
            // with exit code 1.
            var (exitCode, output, _) = host.Exit();

            Assert.Equal(1, exitCode);
            Assert.Contains("configuration error: CloudConnector: CloudConnector.InvalidConfiguration", output);
        }

        [Fact]
        public void Restart_BringsBackEverySessionWithItsTagsAndTopics()
        {
            // The server is given port 0, and mongo.Port is read back after Start for the config.
            using var mongo = new MongoServer(0, "cloudconnector", ServiceFixture.MongoPassword);
            mongo.Start();
            var cloudPort = ServiceFixture.FreePort();
            using var cloud = new CloudServer(cloudPort, new[] { "restart-key" });
            cloud.Start();
            // The database name "restart" is shared by both host processes through the same config
            // directory.
            var config = ServiceFixture.WriteConfig(mongo.Port, cloudPort, "restart");

            var first = new HostProcess(config);
            var kept = (string)first.Ask("CreateCloudSession {\"name\":\"kept\",\"apiKey\":\"restart-key\"}").Body["id"];
            var deleted = (string)first.Ask("CreateCloudSession {\"name\":\"deleted\",\"apiKey\":\"restart-key\"}").Body["id"];
            // The property keys hold '.', '$' and '%' and must come back unchanged after the
            // restart. KeyEncodingDictionarySerializer escapes '%' first, so "%2E" is written as
            // "%252E" and reads back as "%2E", not ".".
            first.Ask($"ChangePublishedTags {kept} {{\"filters\":{{\"operation\":\"OR\",\"rules\":[{{\"property\":\"PATH\",\"value\":\"r.*\"}}]}},\"tagKeywordsToAdd\":[\"k\"],\"tagPropertiesToAdd\":{{\"a.b\":\"1\",\"$c\":\"2\",\"%2E\":\"3\"}}}}");
            first.Ask($"CreatePublishedTopics {kept} {{\"topics\":[\"t1\",\"t2\"]}}");
            first.Ask($"UpdateCloudSessions [{{\"id\":\"{kept}\",\"newName\":\"renamed\"}}]");
            Assert.Equal(HttpStatusCode.NoContent, first.Ask($"DeleteCloudSessions [\"{deleted}\"]").Status);
            // Exit code 0 means the first host ended normally before the second opens the same
            // database.
            Assert.Equal(0, first.Exit().ExitCode);

            var second = new HostProcess(config);
            var tags = second.Ask($"GetPublishedTags {kept}").Body;
            var topics = second.Ask($"GetPublishedTopics {kept}").Body;
            // A session that the database does not take is not kept either.
            mongo.Stop();
            Assert.Equal(HttpStatusCode.InternalServerError, second.Ask("CreateCloudSession {\"name\":\"unsaved\",\"apiKey\":\"restart-key\"}").Status);
            var sessions = second.Ask("GetCloudSessions").Body;
            var (exitCode, _, trace) = second.Exit();

            Assert.Equal(0, exitCode);
            Assert.Equal("renamed", (string)sessions.Single()["name"]);
            Assert.Equal(2, (int)sessions.Single()["numberOfTopics"]);
            Assert.Equal("r.*", (string)tags["filters"]["rules"][0]["value"]);
            Assert.Equal(new[] { "SystemLinkServer", "k" }, tags["tagKeywordsToAdd"].Select(x => (string)x));
            Assert.Equal(new[] { "1", "2", "3" }, new[] { "a.b", "$c", "%2E" }.Select(x => (string)tags["tagPropertiesToAdd"][x]));
            Assert.Equal(new[] { "t1", "t2" }, topics["topics"].Select(x => (string)x));
            // The trace is the host's standard error, which HostProcess collects.
            Assert.DoesNotContain("No corresponding session", trace);
        }

        [Fact]
        public void DatabaseInitialize_WithAWrongPassword_IsInvalidConfiguration()
        {
            using var mongo = new MongoServer(0, "cloudconnector", ServiceFixture.MongoPassword);
            mongo.Start();
            // Mongo.User and Mongo.Database are left to the defaults Initialize passes. The
            // password differs from the one the server was started with.
            var section = new Dictionary<string, string>
            {
                ["Mongo.Host"] = "127.0.0.1",
                ["Mongo.Port"] = mongo.Port.ToString(),
                ["Mongo.Password"] = "wrong",
            };

            var database = new CloudConnectorServiceDatabase();
            // The failure comes back as a returned error, not an exception.
            var error = database.Initialize(new TraceLogger("test"), section);

            Assert.Equal("InvalidConfiguration", error?.Code.Name);
            // The database stays assigned after the failed probe, so each read meets the refusal.
            Assert.Equal("DatabaseError", database.GetSessions(out _, CancellationToken.None)?.Code.Name);
            Assert.Equal("DatabaseError", database.GetTagPublishers(out _, CancellationToken.None)?.Code.Name);
            Assert.Equal("DatabaseError", database.GetTopicPublisherModels(out _, CancellationToken.None)?.Code.Name);
        }
    }
}
