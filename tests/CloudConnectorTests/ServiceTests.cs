/*
 * Runs the cloud connector's web operations end to end through one fixture that all tests in the
 * collection share. Each test sends an operation as a text command with `_fixture.Request`, which
 * gives back an HTTP status and a JSON body. It makes tags and user messages with `Host.Execute`
 * and then reads what arrived in `_fixture.Cloud`, waiting with `ServiceFixture.WaitFor` wherever
 * delivery is asynchronous. Sessions, tags and cloud records outlive each test, so tests use their
 * own names, tag prefixes and, where they read cloud records, a cloud key no other test uses. They
 * also find results by id or membership rather than by exact totals.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using Newtonsoft.Json.Linq;
using Stubs.ServiceHost;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace CloudConnectorTests
{
    /// <summary>The web operations, typed into the service host as a person would.</summary>
    [Collection(ServiceCollection.Name)]
    public class ServiceTests
    {
        /// <summary>
        /// Shared by every test in the collection, so state one test leaves behind stays visible to
        /// the others.
        /// </summary>
        private readonly ServiceFixture _fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            // Fails each test at once when the service never came up, and puts the service output
            // in the message so the cause can be seen.
            Assert.True(fixture.Live, "the service did not go live: " + fixture.Output);
        }

        /// <summary>
        /// Builds a filter JSON with the operation OR and one PATH rule. The doubled braces are
        /// literal braces inside the interpolation, so Filter("live.*") gives
        /// {"operation":"OR","rules":[{"property":"PATH","value":"live.*"}]}. The path is inserted
        /// as it stands.
        /// </summary>
        private static string Filter(string path) => $"{{\"operation\":\"OR\",\"rules\":[{{\"property\":\"PATH\",\"value\":\"{path}\"}}]}}";

        [Fact]
        public void GetVersionInfo_GivesVersionAndV1Operations()
        {
            var (status, body) = _fixture.Request("GetVersionInfo");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("23.5.1.49187", (string)body["version"]);
            Assert.True((bool)body["v1"]["operations"]["modifyMessages"]["available"]);
        }

        [Fact]
        public void RootEndpointWithVersion_KnowsOnlyV1()
        {
            var (status, body) = _fixture.Request("RootEndpointWithVersion v1");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(1, (int)body["operations"]["getSessions"]["version"]);

            // Only v1 is known, so asking for v2 has to answer 404 rather than an empty
            // description.
            Assert.Equal(HttpStatusCode.NotFound, _fixture.Request("RootEndpointWithVersion v2").Status);
        }

        [Fact]
        public void CreateCloudSession_StoresGoodKeyAndRefusesBadKey()
        {
            var (status, body) = _fixture.Request("CreateCloudSession {\"name\":\"created\",\"apiKey\":\"cloud-key-1\"}");
            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal("created", (string)body["name"]);
            // A new session has no filter yet, so it counts zero tags.
            Assert.Equal(0, (int)body["numberOfTags"]);

            (status, body) = _fixture.Request("CreateCloudSession {\"name\":\"refused\",\"apiKey\":\"unknown-key\"}");
            // A key the cloud does not accept is refused with 400 and the error name, not with
            // 401.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("CloudConnector.InvalidApiKey", (string)body["name"]);

            // GetCloudSessions answers with a JSON array of sessions, and earlier tests may have
            // added to it, so the check uses membership only.
            var sessions = _fixture.Request("GetCloudSessions").Body.Select(x => (string)x["name"]).ToList();
            Assert.Contains("created", sessions);
            Assert.DoesNotContain("refused", sessions);
        }

        [Fact]
        public void CreateCloudSession_BodyWithoutRequiredKeyIsBadRequest()
        {
            // The body has a name but no apiKey, which is required.
            Assert.Equal(HttpStatusCode.BadRequest, _fixture.Request("CreateCloudSession {\"name\":\"no key\"}").Status);
        }

        [Fact]
        public void GetCloudSessions_CountsTagsAndTopics()
        {
            var id = _fixture.CreateSession("counted", "cloud-key-2");
            _fixture.Host.Execute("tag counted.a DOUBLE 1");
            // The tag must exist before the filter is set, so the count covers it.
            _fixture.Request($"ChangePublishedTags {id} {{\"filters\":{Filter("counted.*")}}}");
            _fixture.Request($"CreatePublishedTopics {id} {{\"topics\":[\"counted-1\",\"counted-2\"]}}");

            var (status, body) = _fixture.Request("GetCloudSessions");

            Assert.Equal(HttpStatusCode.OK, status);
            // Other tests' sessions are in the list too, so this one is picked out by its id.
            var session = body.Single(x => (string)x["id"] == id);
            Assert.Equal(1, (int)session["numberOfTags"]);
            Assert.Equal(2, (int)session["numberOfTopics"]);
        }

        [Fact]
        public void UpdateCloudSessions_RenamesAndReportsUnknownIds()
        {
            var id = _fixture.CreateSession("before", "cloud-key-1");

            // One known and one unknown id in the same call: the known one is still renamed, and
            // the unknown one is reported.
            var (status, body) = _fixture.Request($"UpdateCloudSessions [{{\"id\":\"{id}\",\"newName\":\"after\"}},{{\"id\":\"missing\",\"newName\":\"x\"}}]");

            Assert.Equal(HttpStatusCode.OK, status);
            // A partial failure answers 200 with the ids that failed and an inner error for each
            // one, while the call at the end, where every id is known, answers 204 with no body.
            Assert.Equal(new[] { "missing" }, body["failed"].Values<string>());
            Assert.Equal("CloudConnector.SessionNotFound", (string)body["error"]["innerErrors"][0]["name"]);
            Assert.Equal("missing", (string)body["error"]["innerErrors"][0]["resourceId"]);
            Assert.Equal("after", (string)_fixture.Request("GetCloudSessions").Body.Single(x => (string)x["id"] == id)["name"]);
            Assert.Equal(HttpStatusCode.NoContent, _fixture.Request($"UpdateCloudSessions [{{\"id\":\"{id}\",\"newName\":\"again\"}}]").Status);
        }

        [Fact]
        public void DeleteCloudSessions_DeletesAndReportsUnknownIds()
        {
            var first = _fixture.CreateSession("delete-1", "cloud-key-1");
            var second = _fixture.CreateSession("delete-2", "cloud-key-1");

            // A mixed call deletes the known session and lists only "missing" as failed. A call
            // where every id is known then answers 204.
            var (status, body) = _fixture.Request($"DeleteCloudSessions [\"{first}\",\"missing\"]");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { "missing" }, body["failed"].Values<string>());

            Assert.Equal(HttpStatusCode.NoContent, _fixture.Request($"DeleteCloudSessions [\"{second}\"]").Status);
            var ids = _fixture.Request("GetCloudSessions").Body.Select(x => (string)x["id"]).ToList();
            Assert.DoesNotContain(first, ids);
            Assert.DoesNotContain(second, ids);
        }

        [Fact]
        public void PreviewPublishedTags_ListsMatchingTagsOfTheDefaultWorkspace()
        {
            var id = _fixture.CreateSession("preview", "cloud-key-3");
            _fixture.Host.Execute("tag preview.a DOUBLE 1");
            _fixture.Host.Execute("tag preview.b INT 2");
            // This tag matches the filter but lives in another workspace, so it must not be
            // listed. previewed.no fails the pattern because "previewed" is not followed by a dot.
            _fixture.Host.Execute("tag preview.c INT 2 other-workspace");
            _fixture.Host.Execute("tag previewed.no INT 3");

            // The upper-case pattern still finds the lower-case tags, so the preview must match
            // paths without regard to case.
            var (status, body) = _fixture.Request($"PreviewPublishedTags {id} {Filter("PREVIEW.*")}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { "preview.a", "preview.b" }, body.Values<string>().OrderBy(x => x));
            // Previewing publishes nothing, so the session's published tag list stays empty.
            Assert.Empty(_fixture.Request($"GetPublishedTags {id}").Body["tags"]);
        }

        [Fact]
        public void ChangePublishedTags_SendsDefinitionsAndCurrentValues()
        {
            var id = _fixture.CreateSession("change", "cloud-key-4");
            _fixture.Host.Execute("tag change.a DOUBLE 4.5");

            // A change with filter, keywords and properties answers 204, and the cloud then
            // receives the tag definition and its current value.
            var status = _fixture.Request($"ChangePublishedTags {id} {{\"filters\":{Filter("change.*")},\"tagKeywordsToAdd\":[\"mirrored\"],\"tagPropertiesToAdd\":{{\"site.$name\":\"lab\"}}}}").Status;

            Assert.Equal(HttpStatusCode.NoContent, status);
            // The value reaches the cloud asynchronously, so the test waits for it before reading
            // the definition.
            ServiceFixture.WaitFor(() => _fixture.Cloud.Values("cloud-key-4").ContainsKey("change.a"), "the current value");
            var tag = _fixture.Cloud.Tags("cloud-key-4")["change.a"];
            Assert.Equal("DOUBLE", tag.Type);
            // The service puts "SystemLinkServer" ahead of the configured keywords and also adds a
            // SystemLinkServerURL property.
            Assert.Equal(new[] { "SystemLinkServer", "mirrored" }, tag.Keywords);
            Assert.Equal("lab", tag.Properties["site.$name"]);
            Assert.True(tag.Properties.ContainsKey("SystemLinkServerURL"));
            Assert.Equal("4.5", _fixture.Cloud.Values("cloud-key-4")["change.a"].Value);

            // A tag that holds a configured property itself is sent with the configured value.
            var workspace = new UserServicesFacadeFactory(null).Create().GetGlobalDefaultWorkspace(null).Id;
            var ownProperty = new Tag { Path = "change.b", Type = "INT", Workspace = workspace, Properties = new Dictionary<string, string> { ["site.$name"] = "own" } };
            // Sends the metadata update straight onto the message bus, as the tag service would.
            // The tag is placed in the global default workspace so the session picks it up.
            new MessageService().Broadcast(new TagInfoTagMetadataUpdatedBroadcast { UpdatedTag = ownProperty }.ToGenericMessage());
            ServiceFixture.WaitFor(() => _fixture.Cloud.Tags("cloud-key-4").ContainsKey("change.b"), "the tag with its own property");
            // The configured "lab" wins over the tag's own "own".
            Assert.Equal("lab", _fixture.Cloud.Tags("cloud-key-4")["change.b"].Properties["site.$name"]);
        }

        [Fact]
        public void ChangePublishedTags_RefusesExplicitNullAndKeepsOmittedParts()
        {
            var id = _fixture.CreateSession("nulls", "cloud-key-5");
            // Setting "SystemLinkServer" explicitly next to "k" must not make it appear twice
            // later on.
            _fixture.Request($"ChangePublishedTags {id} {{\"filters\":{Filter("nulls.*")},\"tagKeywordsToAdd\":[\"k\",\"SystemLinkServer\"]}}");

            foreach (var key in new[] { "filters", "tagKeywordsToAdd", "tagPropertiesToAdd" })
            {
                // An explicit null for any of the three keys is refused with 400, and the
                // offending key is named in args[0].
                var (status, body) = _fixture.Request($"ChangePublishedTags {id} {{\"{key}\":null}}");
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("WebServices.InvalidJsonValueForKey", (string)body["name"]);
                Assert.Equal(key, (string)body["args"][0]);
            }
            // A body with only tagPropertiesToAdd is accepted and leaves the filter and keywords
            // from the earlier call as they were.
            Assert.Equal(HttpStatusCode.NoContent, _fixture.Request($"ChangePublishedTags {id} {{\"tagPropertiesToAdd\":{{\"a\":\"b\"}}}}").Status);

            var published = _fixture.Request($"GetPublishedTags {id}").Body;
            Assert.Equal("nulls.*", (string)published["filters"]["rules"][0]["value"]);
            Assert.Equal(new[] { "k", "SystemLinkServer" }, published["tagKeywordsToAdd"].Values<string>());
            Assert.Equal("b", (string)published["tagPropertiesToAdd"]["a"]);
        }

        [Fact]
        public void GetPublishedTags_GivesFilterKeywordsPropertiesAndTags()
        {
            var id = _fixture.CreateSession("published", "cloud-key-6");
            _fixture.Host.Execute("tag published.a STRING x");
            // Keywords and properties are set to empty collections, yet "SystemLinkServer" must
            // still come back as a keyword.
            _fixture.Request($"ChangePublishedTags {id} {{\"filters\":{Filter("published.*")},\"tagKeywordsToAdd\":[],\"tagPropertiesToAdd\":{{}}}}");

            var (status, body) = _fixture.Request($"GetPublishedTags {id}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { "published.a" }, body["tags"].Values<string>());
            Assert.Equal(new[] { "SystemLinkServer" }, body["tagKeywordsToAdd"].Values<string>());
            Assert.Equal("OR", (string)body["filters"]["operation"]);
        }

        [Fact]
        public void CreatePublishedTopics_RefusesInvalidTopicsAndReplacesTheList()
        {
            var id = _fixture.CreateSession("topics", "cloud-key-1");

            // The list mixes valid and invalid topics. The whole request is refused, so not even
            // "good" is stored.
            var (status, body) = _fixture.Request($"CreatePublishedTopics {id} {{\"topics\":[\"good\",\"has space\",\"wild*\",\"\"]}}");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("CloudConnector.InvalidMessageTopic", (string)body["name"]);
            // The invalid topics are joined with ", ". The empty topic is last, so the text ends
            // in ", ".
            Assert.Equal("has space, wild*, ", (string)body["args"][0]);
            Assert.Empty(_fixture.Request($"GetPublishedTopics {id}").Body["topics"]);

            Assert.Equal(HttpStatusCode.NoContent, _fixture.Request($"CreatePublishedTopics {id} {{\"topics\":[\"one\",\"two\"]}}").Status);
            // Each create replaces the list instead of adding to it, so after "one","two" and then
            // "two","three" only "two","three" remain.
            Assert.Equal(HttpStatusCode.NoContent, _fixture.Request($"CreatePublishedTopics {id} {{\"topics\":[\"two\",\"three\"]}}").Status);
            // A null topic list is refused and leaves the stored list untouched.
            Assert.Equal(HttpStatusCode.BadRequest, _fixture.Request($"CreatePublishedTopics {id} {{\"topics\":null}}").Status);

            var (getStatus, topics) = _fixture.Request($"GetPublishedTopics {id}");
            Assert.Equal(HttpStatusCode.OK, getStatus);
            Assert.Equal(new[] { "two", "three" }, topics["topics"].Values<string>());
        }

        [Fact]
        public void TagBroadcasts_ReachTheCloudForPublishedTagsOfTheDefaultWorkspace()
        {
            var id = _fixture.CreateSession("broadcasts", "cloud-key-7");
            _fixture.Request($"ChangePublishedTags {id} {{\"filters\":{Filter("live.*")}}}");
            var cloud = _fixture.Cloud;

            _fixture.Host.Execute("tag live.a INT 1");
            // Neither this tag nor unpublished.a may reach the cloud. The final empty check proves
            // that, because the only tag that was published is deleted.
            _fixture.Host.Execute("tag live.other INT 1 other-workspace");
            _fixture.Host.Execute("tag unpublished.a INT 1");
            // Each step waits for the cloud before the next command, so creation, update and
            // deletion arrive in that order.
            ServiceFixture.WaitFor(() => cloud.Values("cloud-key-7").TryGetValue("live.a", out var value) && value.Value == "1", "the new tag");
            _fixture.Host.Execute("tag live.a INT 2");
            ServiceFixture.WaitFor(() => cloud.Values("cloud-key-7")["live.a"].Value == "2", "the new value");
            _fixture.Host.Execute("delete-tag live.a");
            ServiceFixture.WaitFor(() => !cloud.Tags("cloud-key-7").ContainsKey("live.a"), "the deletion");

            Assert.Empty(cloud.Tags("cloud-key-7"));
            // The deleted tag also leaves the session's published list.
            Assert.Empty(_fixture.Request($"GetPublishedTags {id}").Body["tags"]);
        }

        [Fact]
        public void UserMessages_ReachTheCloudAndGetANewTokenAfterTheCloudRestarts()
        {
            var id = _fixture.CreateSession("messages", "cloud-key-8");
            _fixture.Request($"CreatePublishedTopics {id} {{\"topics\":[\"relay\",\"dropped\"]}}");
            // Replacing the list drops "dropped", so its message is sent but must not be relayed.
            _fixture.Request($"CreatePublishedTopics {id} {{\"topics\":[\"relay\"]}}");

            _fixture.Host.Execute("message dropped not relayed");
            _fixture.Host.Execute("message relay first text");
            // The message on "dropped" went out before the one on "relay", so a count of exactly
            // one with that single entry shows it was never relayed.
            ServiceFixture.WaitFor(() => _fixture.Cloud.Messages("cloud-key-8").Count == 1, "the first message");
            Assert.Equal(("relay", "first text"), _fixture.Cloud.Messages("cloud-key-8").Single());
            // A message that cannot reach the cloud is lost, and the relay goes on.
            _fixture.Cloud.Stop();
            _fixture.Host.Execute("message relay unsent");
            // Gives the relay time to try, and fail, to send the message while the cloud is down.
            Thread.Sleep(1000);
            _fixture.RestartCloud(ServiceFixture.CloudKeys);
            _fixture.Host.Execute("message relay second");
            // After the restart only "second" is expected, so the unsent message is not retried,
            // and the relay must keep working against the new cloud instance.
            ServiceFixture.WaitFor(() => _fixture.Cloud.Messages("cloud-key-8").Count == 1, "the message after the restart");

            Assert.Equal(("relay", "second"), _fixture.Cloud.Messages("cloud-key-8").Single());
        }

        [Fact]
        public void Alarms_SetAndClearOnBufferOverflowAndOnCloudErrors()
        {
            var id = _fixture.CreateSession("alarms", "cloud-key-9");
            _fixture.Request($"CreatePublishedTopics {id} {{\"topics\":[\"burst\"]}}");

            // Alarm lines are searched only after this point in the output, so lines from earlier
            // tests cannot match.
            var from = _fixture.Output.Length;
            // Ten times the buffer size in quick succession is meant to overfill the buffer, so
            // the overflow alarm sets and later clears.
            for (var i = 0; i < 10 * ServiceFixture.BufferSize; i++)
            {
                _fixture.Host.Execute($"message burst {i}");
            }
            WaitForAlarm("SET", $"BufferOverflow.{id}", ref from);
            WaitForAlarm("CLEAR", $"BufferOverflow.{id}", ref from);
            // At least one message got through, but not all of them, so some were dropped while
            // the buffer was full.
            Assert.InRange(_fixture.Cloud.Messages("cloud-key-9").Count, 1, 10 * ServiceFixture.BufferSize - 1);

            // The restarted cloud no longer accepts this session's key, so the next send fails.
            _fixture.RestartCloud(ServiceFixture.CloudKeys.Where(x => x != "cloud-key-9").ToArray());
            from = _fixture.Output.Length;
            _fixture.Host.Execute("message burst refused");
            // The alarm line carries the cloud's error text, which here must include
            // "Unauthorized".
            Assert.Contains("Unauthorized", WaitForAlarm("SET", $"SystemLinkCloudError.{id}", ref from));
            _fixture.RestartCloud(ServiceFixture.CloudKeys);
            _fixture.Host.Execute("message burst accepted");
            // The search goes on from just past the SET line, so only a later CLEAR counts.
            WaitForAlarm("CLEAR", $"SystemLinkCloudError.{id}", ref from);
            Assert.Equal(("burst", "accepted"), _fixture.Cloud.Messages("cloud-key-9").Single());
        }

        /// <summary>Waits for this transition of the alarm past <paramref name="from"/>, moves it past that line and gives the line.</summary>
        private string WaitForAlarm(string transition, string alarm, ref int from)
        {
            // The trailing space stops a longer alarm name that merely begins with this one from
            // matching.
            var start = $"alarm {transition} CloudConnector.{alarm} ";
            // Lambdas cannot capture a ref parameter, so the start position is copied into a local
            // first.
            var searchFrom = from;
            var index = -1;
            string output = null;
            // The same output snapshot that produced the index is kept, so the substring below is
            // cut from the same text.
            ServiceFixture.WaitFor(() => (index = (output = _fixture.Output).IndexOf(start, searchFrom, System.StringComparison.Ordinal)) >= 0, start);
            from = output.IndexOf('\n', index);
            // Gives the alarm line without its newline. For "alarm SET
            // CloudConnector.BufferOverflow.s1 x\n" found at index 0, from becomes the newline's
            // index and the result is everything before it.
            return output.Substring(index, from - index);
        }

        [Fact]
        public void EveryOperation_RefusesACallerWithoutItsPrivilege()
        {
            var id = _fixture.CreateSession("guarded", "cloud-key-1");
            // This key holds only the cloudconnector:ReadSession action, over every resource and
            // workspace.
            var readOnly = ServiceHost.GetSessionKey(new AuthStatement(new[] { "cloudconnector:ReadSession" }, new[] { "*" }, "*"));
            // This key holds every action, but only in "some-workspace", so it has no rights over
            // the session made here.
            var otherWorkspace = ServiceHost.GetSessionKey(new AuthStatement(new[] { "*" }, new[] { "*" }, "some-workspace"));
            var operations = new[]
            {
                "CreateCloudSession {\"name\":\"x\",\"apiKey\":\"cloud-key-1\"}", "UpdateCloudSessions []", "DeleteCloudSessions []",
                $"PreviewPublishedTags {id} {Filter("*")}", $"ChangePublishedTags {id} {{}}", $"CreatePublishedTopics {id} {{\"topics\":[]}}",
            };
            var reads = new[] { "GetCloudSessions", $"GetPublishedTags {id}", $"GetPublishedTopics {id}" };

            // Each state-changing operation must refuse the read-only key.
            foreach (var operation in operations)
            {
                Assert.Equal(HttpStatusCode.Unauthorized, _fixture.Request(operation, readOnly).Status);
            }
            // Every operation, reads included, must refuse both the wrong-workspace key and a key
            // the host never issued.
            foreach (var operation in operations.Concat(reads))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, _fixture.Request(operation, otherWorkspace).Status);
                Assert.Equal(HttpStatusCode.Unauthorized, _fixture.Request(operation, "unknown-key").Status);
            }
            foreach (var operation in reads)
            {
                // The read-only key is enough for each read.
                Assert.Equal(HttpStatusCode.OK, _fixture.Request(operation, readOnly).Status);
            }
        }

        [Fact]
        public void SessionOperations_AnswerNotFoundForAnUnknownSession()
        {
            // Each operation that takes a session id answers 404 with SessionNotFound when the id
            // is unknown, whatever its body.
            foreach (var operation in new[] { $"PreviewPublishedTags missing {Filter("*")}", "ChangePublishedTags missing {}", "CreatePublishedTopics missing {\"topics\":[]}", "GetPublishedTags missing", "GetPublishedTopics missing" })
            {
                var (status, body) = _fixture.Request(operation);
                Assert.Equal(HttpStatusCode.NotFound, status);
                Assert.Equal("CloudConnector.SessionNotFound", (string)body["name"]);
            }
        }
    }
}
