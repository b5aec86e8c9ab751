/*
 * Runs a message-bus service that keeps cloud sessions, each holding a tags publisher and a topic
 * publisher, and persists them through a database layer. Each configuration pass reads the API
 * key, database settings and publisher options, then rebuilds every session and its publishers
 * from the stored records. GoLive then starts tag publishing for each session. The HTTP endpoints
 * create, update, delete and list sessions and change what a session publishes. Each endpoint
 * first checks a privilege on the global resource and writes every change both to the in-memory
 * list and to the database. Tag broadcasts from the bus are narrowed to the global default
 * workspace and passed to each session's tags publisher, while internal helpers query tags,
 * current values and alarms with session keys derived from the configured API key.
 */
using MongoDB.Driver;
using Newtonsoft.Json;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.CloudConnector.Http;
using NationalInstruments.Skyline.CloudConnector.Errors;
using NationalInstruments.Web.ServerConfiguration.Utilities;
using NationalInstruments.Skyline.CloudConnector.Model;
using NationalInstruments.Internal;
using Tag = NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects.Tag;

namespace NationalInstruments.Skyline.CloudConnector
{
    /// <summary>
    /// Exported for composition as a ManagedServiceBase, with metadata giving the service name and
    /// its command-line option; the importing constructor below receives the shutdown event.
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", "CloudConnector")]
    [ExportMetadata("Option", "-cc")]
    public class CloudConnectorService : ManagedServiceBase, ICloudConnectorWebService
    {
        /// <summary>
        /// Serves as the service name, the only configuration section watched, the work
        /// subscriber's name and the trace point name.
        /// </summary>
        public const string Name = "CloudConnector";
#pragma warning disable CA1200 // Avoid using cref tags with a prefix
        /// <summary>
        /// CloudConnector Service builder method. <see cref="ManagedServiceBuilder"/>
        /// </summary>
        /// <returns>The service builder.</returns>
        private static ManagedServiceBuilder GetServiceBuilder()
#pragma warning restore CA1200 // Avoid using cref tags with a prefix
        {
            // Configuration is requested (NoConfigurationRequest is false) for the single section
            // named after the service, and the work subscriber authenticates incoming messages
            // with an API key handler.
            var builder = new ManagedServiceBuilder(Name)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { Name },
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler = (traceLoggerProvider) => new ApiKeyAuthHandler(traceLoggerProvider),
                }
            };
            return builder;
        }

        /// <summary>
        /// Created with the instance but usable only after TrySetConfiguration has called its
        /// Initialize with the service section.
        /// </summary>
        private readonly CloudConnectorServiceDatabase _database = new CloudConnectorServiceDatabase();
        /// <summary>
        /// Its token is passed to every database call, and Dispose cancels it before the HTTP
        /// handler and sessions are released.
        /// </summary>
        private readonly CancellationTokenSource _requestCancellation;
        private readonly CloudConnectorHttpHandler _httpHandler;
        private readonly IUserServicesFacade _userServicesFacade;
        /// <summary>
        /// In-memory set of live sessions; every lookup by Id uses FirstOrDefault, so the first
        /// session with a matching Id is the one used.
        /// </summary>
        private readonly List<Session> _sessions;
        /// <summary>
        /// Required configuration value; it is the base for the default-workspace lookups and for
        /// every session key issued to outgoing requests.
        /// </summary>
        private string _apiKey;
        private TracePoint _tracePoint;
        /// <summary>
        /// Null until a configuration pass gets past database setup; GetServerURL catches the
        /// failure that a null generator causes.
        /// </summary>
        private WebServerLinkGenerator _linkGenerator;
        private bool _disposed;

        /// <summary>
        /// Buffer size for topic publishers, 50 when the configuration does not set it.
        /// </summary>
        internal int TopicPublisherBufferValue;
        /// <summary>
        /// Base addresses of the cloud's tag and message APIs, read beside the buffer size.
        /// </summary>
        internal string TagApiBaseAddress;
        internal string MessageApiBaseAddress;
        /// <summary>
        /// CloudConnector service constructor.
        /// </summary>
        /// <param name="shutdownEvent">The event that is fired upon shutting down the service.</param>
        [ImportingConstructor]
        public CloudConnectorService([Import] ManualResetEvent shutdownEvent) : base(GetServiceBuilder(), shutdownEvent)
        {
            // The handler receives this service as the object that implements the web service
            // interface, so incoming HTTP calls reach the public endpoint methods below.
            _httpHandler = new CloudConnectorHttpHandler(MessageService, WorkSubscriber, InstanceSubscriber, this);
            _userServicesFacade = new UserServicesFacadeFactory(TraceLogger).Create();
            _requestCancellation = new CancellationTokenSource();

            // Each tag broadcast type is routed to a handler that filters it by the default
            // workspace and passes it to every session's tags publisher.
            RegisterInstanceSubscriberCallback(typeof(TagInfoTagMetadataUpdatedBroadcast), HandleTagUpdated);
            RegisterInstanceSubscriberCallback(typeof(TagNewTagsIngestedBroadcast), HandleTagIngested);
            RegisterInstanceSubscriberCallback(typeof(TagInfoDeletedTagsBroadcast), HandleTagDeleted);
            // The list is created before Initialize, and InitializeFromDatabase, GoLive and the
            // broadcast handlers all iterate it.
            _sessions = new List<Session>();
            Initialize();
        }

        /// <summary>
        ///     Initialize service with configurations
        /// </summary>
        /// <param name="sections">Configuration sections to watch for updates</param>
        /// <returns>Error object which would be uploaded to the configuration service.</returns>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            // The trace point is made again on each configuration pass, so LogMessage writes under
            // the service name afterwards.
            _tracePoint = TraceLogger.MakeTracePoint(Name);
            Dictionary<string, string> serviceConfig = ConfigurationManagerService.GetSection(sections, Name);
            _apiKey = ConfigurationManagerService.GetValue(serviceConfig, ConfigurationKeys.WhitelistedApiKey);

            // A missing API key stops the pass before the database or any publisher setting is
            // touched.
            if (_apiKey == null)
            {
                TraceLogger.Error("Service configuration is missing the required {0} configuration", ConfigurationKeys.WhitelistedApiKey);
                return new Error(CloudConnectorErrorCodes.InvalidConfiguration);
            }

            // The setup error is held back until the three settings below are read, so they get
            // values even when database setup fails.
            var setupError = _database.Initialize(TraceLogger, serviceConfig);

            // The third argument is the default used when the key is absent.
            TopicPublisherBufferValue = ConfigurationManagerService.GetValue(serviceConfig, ConfigurationKeys.TopicPublisherBufferSize, 50);
            // A missing key falls back to the built-in address through the null-coalescing
            // operator.
            TagApiBaseAddress = ConfigurationManagerService.GetValue(serviceConfig, ConfigurationKeys.TagApiBaseAddress) ?? "https://api.systemlinkcloud.com";
            MessageApiBaseAddress = ConfigurationManagerService.GetValue(serviceConfig, ConfigurationKeys.MessageApiBaseAddress) ?? "https://api.publish-relay.example";

            if (setupError != null)
            {
                return setupError;
            }

            // A generator left by an earlier pass is disposed before it is replaced.
            _linkGenerator?.Dispose();
            _linkGenerator = new WebServerLinkGenerator();

            // This runs only after the database initialises. It rebuilds sessions and publishers
            // from the stored records, and a failed read is returned as the configuration error.
            return InitializeFromDatabase();
        }

        /// <summary>
        /// Base startup runs first; after it, only each session's tags publisher is started, while
        /// topic publishers are not started here.
        /// </summary>
        protected override void GoLive()
        {
            base.GoLive();
            foreach (var session in _sessions)
            {
                session.TagsPublisher.StartPublishing();
            }
        }

        /// <summary>
        /// Loads records in a fixed order: sessions first, then tag publishers, then topic
        /// publishers, each publisher attached to the session whose Id equals its CloudSessionId.
        /// Any read error returns at once and leaves the sessions loaded so far in the list.
        /// </summary>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private Error InitializeFromDatabase()
        {
            // A later configuration pass replaces the sessions that an earlier pass loaded, and
            // GoLive starts them again.
            foreach (var session in _sessions)
            {
                // Disposing the old sessions releases their publishers before the list is rebuilt.
                session.Dispose();
            }
            _sessions.Clear();

            var error = _database.GetSessions(out IEnumerable<CloudSessionModel> sessions, _requestCancellation.Token);
            if (error != null)
            {
                return error;
            }
            foreach (var model in sessions)
            {
                var session = new Session(model);
                _sessions.Add(session);
            }

            error = _database.GetTagPublishers(out IEnumerable<TagPublisherModel> publishers, _requestCancellation.Token);
            if (error != null)
            {
                return error;
            }
            foreach (var model in publishers)
            {
                var sessionId = model.CloudSessionId;
                // A publisher whose session record is absent, for example CloudSessionId "b" when
                // only session "a" exists, is logged and skipped rather than failing the pass.
                var session = _sessions.FirstOrDefault(x => x.Id == sessionId);
                if (session == null)
                {
                    TraceLogger.Log(_tracePoint, $"No corresponding session with Id = {sessionId} found for tag publisher {model.Id} found.");
                    continue;
                }

                var publisher = new TagsPublisher(session, this, model);
                session.TagsPublisher = publisher;
            }

            error = _database.GetTopicPublisherModels(out IEnumerable<TopicPublisherModel> topicPublisherModels, _requestCancellation.Token);
            if (error != null)
            {
                return error;
            }
            foreach (var model in topicPublisherModels)
            {
                var sessionId = model.CloudSessionId;
                var session = _sessions.FirstOrDefault(x => x.Id == sessionId);
                if (session == null)
                {
                    TraceLogger.Log(_tracePoint, $"No corresponding session with Id = {sessionId} found for topic publisher {model.Id} found.");
                    continue;
                }

                // A later topic record for the same session replaces the publisher set by an
                // earlier one, since each assignment overwrites the property; the same holds for
                // tag publishers above.
                var publisher = new TopicPublisher(session, this, model);
                session.TopicPublisher = publisher;
            }
            return null;
        }

        protected override void Shutdown()
        {
            // The state changes before the HTTP handler stops, and base shutdown runs last.
            CurrentState = ServiceState.UpdatingConfiguration;
            _httpHandler.Shutdown();
            base.Shutdown();
        }

        /// <inheritdoc/>
        public RootEndpointResponse GetVersionInfo(IHttpRequest request)
        {
            // The version comes from the assembly file version; the V1 entry lists the v1
            // operations.
            return new RootEndpointResponse
            {
                Version = NIAssemblyInfo.FileVersion,
                V1 = new V1Operations(),
            };
        }

        /// <inheritdoc/>
        public V1Operations RootEndpointWithVersion(IHttpRequest request, string version)
        {
            // Only the exact string "v1" matches; any other value writes a 404 and returns null.
            if (version == "v1")
            {
                return new V1Operations();
            }

            // Here, as in the endpoints below, a null return means the response was already
            // written to the request.
            request.SendResponse(
                new HttpResponse(new Error(WebServicesErrorCodes.NotFound)));
            return null;
        }

        /// <inheritdoc/>
        public CloudSession CreateCloudSession(IHttpRequest request, [HttpRequestData] NewCloudSession session)
        {
            // Creating a session needs the CreateSession privilege on the global resource under
            // the caller's policies.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.CreateSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return null;
            }

            // The new model gets a fresh GUID and stores the API key only in encrypted form.
            var cloudSession = new Session(ToCloudConnectionModel(session));
            cloudSession.TagsPublisher = new TagsPublisher(cloudSession, this);
            cloudSession.TopicPublisher = new TopicPublisher(cloudSession, this);

            // Both publishers validate at the same time, and the request thread blocks until both
            // finish; a task that throws surfaces as an AggregateException from WaitAll.
            var tagsPublisherValidateTask = cloudSession.TagsPublisher.ValidateAsync();
            var topicPublisherValidateTask = cloudSession.TopicPublisher.ValidateAsync();
            Task.WaitAll(tagsPublisherValidateTask, topicPublisherValidateTask);

            // If either validation returns false the request gets InvalidApiKey and nothing is
            // saved or added to the list.
            if(!tagsPublisherValidateTask.Result || !topicPublisherValidateTask.Result)
            {
                request.SendResponse(new HttpResponse(new Error(CloudConnectorErrorCodes.InvalidApiKey)));
                return null;
            }

            // Records are saved in the order session, tag publisher, topic publisher, and the
            // first save that fails ends the request with its error.
            var error = _database.SaveSessions(new List<CloudSessionModel> { cloudSession.CreateModel() }, _requestCancellation.Token);
            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));
                return null;
            }

            error = _database.SaveTagPublishers(new List<TagPublisherModel> { cloudSession.TagsPublisher.GetModel() }, _requestCancellation.Token);
            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));
                return null;
            }

            error = _database.SaveTopicPublishers(new List<TopicPublisherModel> { cloudSession.TopicPublisher.GetModel() }, _requestCancellation.Token);
            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));
                return null;
            }

            // The session goes live, and only the tag publisher is started here, after all three
            // records are saved.
            _sessions.Add(cloudSession);
            cloudSession.TagsPublisher.StartPublishing();

            // The reply is built from the live session after it has joined the list.
            return cloudSession.GetCloudSession();
        }

        /// <inheritdoc/>
        public PartialSuccess DeleteCloudSessions(IHttpRequest request, [HttpRequestData] List<string> sessionIds)
        {
            // Deleting needs the DeleteSession privilege.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.DeleteSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return null;
            }

            // A null body deletes nothing and answers with 204 No Content.
            if (sessionIds == null)
            {
                SendSuccessResponse(request);
                return null;
            }

            Session cloudSession = null;
            HttpError errorEntry = null;
            Error error = null;
            var failedIds = new List<string>();

            // Each Id is handled on its own, so one failure does not stop the rest. A repeated Id,
            // for example ["a", "a"], deletes "a" once and reports the second as SessionNotFound,
            // because the first pass already removed it from the list.
            foreach (var sessionId in sessionIds)
            {
                cloudSession = _sessions.FirstOrDefault(x => x.Id == sessionId);
                if (cloudSession == null)
                {
                    error = new Error(CloudConnectorErrorCodes.SessionNotFound, sessionId);
                    errorEntry = AddInternalError(errorEntry, error, "cloud session", sessionId);
                    failedIds.Add(sessionId);
                    continue;
                }

                // The session leaves the in-memory list before any database record is removed. The
                // using block then disposes it on every path, including those that continue after
                // a failed removal.
                _sessions.Remove(cloudSession);

                using (cloudSession)
                {
                    error = _database.RemoveSession(cloudSession.CreateModel(), _requestCancellation.Token);
                    if (error != null)
                    {
                        errorEntry = AddInternalError(errorEntry, error, "cloud session", sessionId);
                        failedIds.Add(sessionId);
                        continue;
                    }

                    error = _database.RemoveTagPublisher(cloudSession.TagsPublisher.GetModel(), _requestCancellation.Token);
                    if (error != null)
                    {
                        errorEntry = AddInternalError(errorEntry, error, "cloud session", sessionId);
                        failedIds.Add(sessionId);
                        continue;
                    }

                    error = _database.RemoveTopicPublisher(cloudSession.TopicPublisher.GetModel(), _requestCancellation.Token);
                    if (error != null)
                    {
                        errorEntry = AddInternalError(errorEntry, error, "Cloud session", sessionId);
                        failedIds.Add(sessionId);
                        continue;
                    }
                }
            }

            // With any failure the method returns a PartialSuccess carrying one top-level error
            // and the failed Ids; for ["a", "x"] where only "a" exists, "a" is deleted and Failed
            // is ["x"].
            if (errorEntry != null)
            {
                return new PartialSuccess { Error = errorEntry, Failed = failedIds };
            }

            SendSuccessResponse(request);
            return null;
        }

        /// <inheritdoc/>
        public PartialSuccess UpdateCloudSessions(IHttpRequest request, [HttpRequestData] List<UpdateCloudSession> updateSessionsData)
        {
            // Updating needs the UpdateSession privilege, and a null body answers with 204.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.UpdateSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return null;
            }

            if (updateSessionsData == null)
            {
                SendSuccessResponse(request);
                return null;
            }

            Session cloudSession = null;
            HttpError errorEntry = null;
            Error error = null;
            var failedIds = new List<string>();

            foreach (var session in updateSessionsData)
            {
                var sessionId = session.Id;
                cloudSession = _sessions.FirstOrDefault(x => x.Id == sessionId);
                if (cloudSession == null)
                {
                    error = new Error(CloudConnectorErrorCodes.SessionNotFound, sessionId);
                    errorEntry = AddInternalError(errorEntry, error, "cloud session", sessionId);
                    failedIds.Add(sessionId);
                    continue;
                }

                // The in-memory session is changed first, and the record written to the database
                // is then built from it.
                error = cloudSession.UpdateModel(session);
                if (error != null)
                {
                    errorEntry = AddInternalError(errorEntry, error, "cloud session", sessionId);
                    failedIds.Add(sessionId);
                    continue;
                }

                error = _database.UpdateSession(cloudSession.CreateModel(), _requestCancellation.Token);
                if (error != null)
                {
                    errorEntry = AddInternalError(errorEntry, error, "cloud session", sessionId);
                    failedIds.Add(sessionId);
                    continue;
                }
            }

            // Returned only when at least one update failed; with no failures the caller gets 204
            // No Content.
            if (errorEntry != null)
            {
                return new PartialSuccess { Error = errorEntry, Failed = failedIds };
            }

            SendSuccessResponse(request);
            return null;
        }

        /// <inheritdoc/>
        public List<CloudSession> GetCloudSessions(IHttpRequest request)
        {
            // Listing needs the ReadSession privilege.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.ReadSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return null;
            }
            // The reply is a new list built from each session's current state.
            return _sessions.Select(x => x.GetCloudSession()).ToList();
        }

        /// <inheritdoc/>
        public List<string> PreviewPublishedTags(IHttpRequest request, [HttpRequestData] TagsFilter filters, string id)
        {
            // Previewing needs the UpdateSession privilege, not ReadSession.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.UpdateSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return null;
            }

            var session = _sessions.FirstOrDefault(x => x.Id == id);

            if (session == null)
            {
                request.SendResponse(new HttpResponse(new Error(CloudConnectorErrorCodes.SessionNotFound, id)));
                return null;
            }

            // The filters are run against the session's tags publisher but are not stored, so the
            // preview does not change what is published; only tag paths are returned.
            var tags = session.TagsPublisher.EvaluateFilters(filters);
            return tags.Select(x => x.Path).ToList();
        }

        /// <inheritdoc/>
        public TagsResponse GetPublishedTags(IHttpRequest request, string id)
        {
            // Reading a session's tags needs the ReadSession privilege, and an unknown Id gets
            // SessionNotFound.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.ReadSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return null;
            }

            var session = _sessions.FirstOrDefault(x => x.Id == id);

            if (session == null)
            {
                request.SendResponse(new HttpResponse(new Error(CloudConnectorErrorCodes.SessionNotFound, id)));
                return null;
            }

            return session.TagsPublisher.GetTagsResponse();
        }

        /// <inheritdoc/>
        public TopicsResponse GetPublishedTopics(IHttpRequest request, string id)
        {
            // Reading a session's topics follows the same ReadSession check and SessionNotFound
            // handling as the tags read above.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.ReadSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return null;
            }

            var session = _sessions.FirstOrDefault(x => x.Id == id);

            if (session == null)
            {
                request.SendResponse(new HttpResponse(new Error(CloudConnectorErrorCodes.SessionNotFound, id)));
                return null;
            }

            return session.TopicPublisher.GetTopicsResponse();
        }

        /// <inheritdoc/>
        public void ChangePublishedTags(IHttpRequest request, [HttpRequestData] TagExportInfo tagExportInfo, string id)
        {
            // Changing published tags needs the UpdateSession privilege.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.UpdateSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return;
            }

            var session = _sessions.FirstOrDefault(x => x.Id == id);

            if (session == null)
            {
                request.SendResponse(new HttpResponse(new Error(CloudConnectorErrorCodes.SessionNotFound, id)));
                return;
            }

            // Conversion rejects a field that was explicitly set to null before any change is
            // made.
            var convertedModelResult = ToTagPublisherModel(tagExportInfo);

            if (convertedModelResult.HasError)
            {
                request.SendResponse(new HttpResponse(convertedModelResult.Error));
                return;
            }

            // The publisher is changed in memory first, and its updated model is then written to
            // the database.
            Error error = session.TagsPublisher.UpdateModel(convertedModelResult.Result);
            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));
                return;
            }
            error = _database.UpdateTagPublisher(session.TagsPublisher.GetModel(), _requestCancellation.Token);
            if (error != null)
            {
                request.SendResponse(new HttpResponse(error));
                return;
            }
        }

        public void CreatePublishedTopics(IHttpRequest request, [HttpRequestData] TopicsExportInfo topics, string id)
        {
            // Changing topics needs the UpdateSession privilege.
            if (!PolicyEvaluator.IsAllowed(ResourceId.Global, CloudConnectorPrivileges.UpdateSession, request.AuthResult.Policies))
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized)));
                return;
            }

            var session = _sessions.FirstOrDefault(x => x.Id == id);

            if (session == null)
            {
                request.SendResponse(new HttpResponse(new Error(CloudConnectorErrorCodes.SessionNotFound, id)));
                return;
            }
            var convertedModelResult = ToTopicPublisherModel(topics);
            if (convertedModelResult.HasError)
            {
                request.SendResponse(new HttpResponse(convertedModelResult.Error));
                return;
            }

            //validate topics
            List<string> invalidTopics = new List<string>();
            // Every topic is checked before any error is raised, so one reply lists all the bad
            // topics; invalid ["a", "b"] yields a single InvalidMessageTopic error carrying "a,
            // b".
            foreach (var topic in convertedModelResult.Result.Topics)
            {
                if (!UserMessages.IsValidTopic(topic))
                {
                    invalidTopics.Add(topic);
                }
            }
            if (invalidTopics.Any())
            {
                var error = new Error(CloudConnectorErrorCodes.InvalidMessageTopic, string.Join(", ", invalidTopics));
                request.SendResponse(new HttpResponse(error));
                return;
            }


            // The model is applied only after every topic passed, and it is then persisted from
            // the publisher's own model.
            Error internalError = session.TopicPublisher.UpdateModel(convertedModelResult.Result);
            if (internalError != null)
            {
                request.SendResponse(new HttpResponse(internalError));
                return;
            }
            internalError = _database.UpdateTopicPublisher(session.TopicPublisher.GetModel(), _requestCancellation.Token);
            if (internalError != null)
            {
                request.SendResponse(new HttpResponse(internalError));
                return;
            }
        }

        /// <summary>
        /// Handles a single tag's metadata change; the default workspace is looked up again for
        /// each broadcast.
        /// </summary>
        private void HandleTagUpdated(GenericMessage msg)
        {
            var broadcast = msg.ToTagInfoTagMetadataUpdatedBroadcast();
            var updatedTag = broadcast.UpdatedTag;
            var defaultWorkspace = _userServicesFacade.GetGlobalDefaultWorkspace(_apiKey);
            // A tag outside the global default workspace is ignored by every session.
            if (updatedTag.Workspace != defaultWorkspace.Id)
            {
                return;
            }
            foreach (var session in _sessions)
            {
                // The single tag is wrapped in a one-item list and given to each session's tags
                // publisher in turn.
                session.TagsPublisher.HandleTagUpdated(new List<Tag>() { updatedTag });
            }
        }

        private void HandleTagIngested(GenericMessage msg)
        {
            var broadcast = msg.ToTagNewTagsIngestedBroadcast();
            var defaultWorkspace = _userServicesFacade.GetGlobalDefaultWorkspace(_apiKey);
            // Each update is kept only if its tag lies in the default workspace, so a broadcast
            // with mixed workspaces is narrowed rather than dropped.
            var filteredUpdates = broadcast.Updates.Where(x => x.Tag.Workspace == defaultWorkspace.Id).ToList();
            // When nothing is left after filtering, no session is called.
            if (!filteredUpdates.Any())
            {
                return;
            }

            foreach (var session in _sessions)
            {
                session.TagsPublisher.HandleTagIngested(filteredUpdates);
            }
        }

        private void HandleTagDeleted(GenericMessage msg)
        {
            var broadcast = msg.ToTagInfoDeletedTagsBroadcast();
            var defaultWorkspace = _userServicesFacade.GetGlobalDefaultWorkspace(_apiKey);
            // A delete broadcast carries one workspace for all its tags, so the whole broadcast is
            // either passed on or ignored.
            if (broadcast.Workspace != defaultWorkspace.Id)
            {
                return;
            }

            var deletedTags = broadcast.Tags;
            foreach (var session in _sessions)
            {
                session.TagsPublisher.HandleTagDeleted(deletedTags);
            }
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // The guard makes a repeated Dispose a no-op for this class, while base.Dispose still
            // runs on every call.
            if (disposing && !_disposed)
            {
                // Cancelling first stops database work started with the token before the handler
                // and the sessions are released.
                _requestCancellation.Cancel();
                _httpHandler.Dispose();
                // A configuration that failed or stopped part way leaves no link generator, or
                // sessions without their publishers.
                _linkGenerator?.Dispose();
                foreach (var session in _sessions)
                {
                    session.Dispose();
                }
                _requestCancellation.Dispose();
                _disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Writes under the trace point set during configuration; publishers use it to log through
        /// the service.
        /// </summary>
        internal void LogMessage(string message)
        {
            TraceLogger.Log(_tracePoint, message);
        }

        /// <summary>
        /// Queries tags by search paths over the bus with a session key for tag reads, and returns
        /// an empty list when no response arrives.
        /// </summary>
        internal List<Tag> QueryTags(List<string> searchPaths)
        {
            var tags = new List<Tag>();

            var request = new TagInfoQueryTagsRequest(searchPaths, null, null, 0, 0, true, null);
            AddReadTagKeyToRequest(request);
            // The call blocks until the bus replies or returns null.
            var rsp = base.PublishSynchronousMessage(request);
            if (rsp == null)
            {
                return tags;
            }
            var readRsp = rsp.ToTagInfoQueryTagsResponse();
            return readRsp.Tags;
        }

        /// <summary>
        /// Follows the same pattern as QueryTags for current values by path, and returns an empty
        /// list when no response arrives.
        /// </summary>
        internal List<CurrentValues> QueryTagCurrentValues(List<string> searchPaths)
        {
            var values = new List<CurrentValues>();

            var request = new TagCvQueryCurrentValuesByPathRequest(searchPaths, true, null);
            AddReadTagKeyToRequest(request);
            var rsp = base.PublishSynchronousMessage(request);
            if (rsp == null)
            {
                return values;
            }
            values = rsp.ToTagCvQueryCurrentValuesByPathResponse().Values;
            return values;
        }

        /// <summary>
        /// Raises or updates an alarm under a session key limited to the transition action in the
        /// default workspace. It returns the instance Id, or null when no response arrives.
        /// </summary>
        internal string RaiseAlarm(AlarmInstanceCreateOrUpdateRequest alarmRequest)
        {
            var defaultWorkspace = _userServicesFacade.GetGlobalDefaultWorkspace(_apiKey);
            // The policy allows only "alarm:Transition" on every resource ("*") in the default
            // workspace.
            var policy = new AuthPolicy(new[] { new AuthStatement(new[] { "alarm:Transition" }, new[] { "*" }, defaultWorkspace.Id) });
            alarmRequest.Header.ApiKey = _userServicesFacade.GetSessionKey(_apiKey, new AuthPolicy[] { policy });
            var rsp = base.PublishSynchronousMessage(alarmRequest);
            if (rsp == null)
            {
                return null;
            }
            var instanceRsp = rsp.ToAlarmInstanceCreateOrUpdateResponse();
            return instanceRsp.InstanceId;
        }

        /// <summary>
        /// Blocks on the asynchronous base URI lookup.
        /// </summary>
        internal string GetServerURL()
        {
            try
            {
                return _linkGenerator.GetWebServerBaseUriAsync().Result;
            }
            catch (Exception ex)
            {
                LogMessage("WebServer URL not found. Reason:" + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Each call fetches the default workspace and requests a fresh session key, allowing
        /// "tag:QueryTagValue" on every resource in that workspace, then places it in the message
        /// header.
        /// </summary>
        private void AddReadTagKeyToRequest(RequestMessage message)
        {
            var defaultWorkspace = _userServicesFacade.GetGlobalDefaultWorkspace(_apiKey);
            var policy = new AuthPolicy(new[] { new AuthStatement(new[] { "tag:QueryTagValue" }, new[] { "*" }, defaultWorkspace.Id) });
            var sessionKey = _userServicesFacade.GetSessionKey(_apiKey, new AuthPolicy[] { policy });
            message.Header.ApiKey = sessionKey;
        }

        /// <summary>
        /// Creates the top-level OneOrMoreErrorsOccurred error on the first failure and adds each
        /// later failure as an inner error. Callers must keep the returned value, since the first
        /// call builds a new object.
        /// </summary>
        private HttpError AddInternalError(HttpError errorEntry, Error error, string resourceType, string resourceId)
        {
            errorEntry = errorEntry ?? new HttpError(new Error(CloudConnectorErrorCodes.OneOrMoreErrorsOccurred));
            errorEntry.AddInnerError(error, resourceType, resourceId);
            return errorEntry;
        }

        /// <summary>
        /// A new session gets a fresh GUID Id, and its API key is encrypted before it enters the
        /// model.
        /// </summary>
        private CloudSessionModel ToCloudConnectionModel(NewCloudSession sessionRequest)
        {
            return new CloudSessionModel
            {
                Id = Guid.NewGuid().ToString(),
                Name = sessionRequest.Name,
                ApiKey = CryptoUtilities.EncryptString(sessionRequest.ApiKey)
            };
        }

        /// <summary>
        /// Builds a new publisher model with a fresh GUID. For each field, a flag that is set while
        /// the value is null is rejected with InvalidJsonValueForKey naming the key. For example,
        /// "filters": null is rejected, while leaving filters out leaves Filters null and is
        /// accepted.
        /// </summary>
        private ResultTuple<TagPublisherModel> ToTagPublisherModel(TagExportInfo info)
        {
            var publisher = new TagPublisherModel();
            publisher.Id = Guid.NewGuid().ToString();

            if (info.IsFiltersSet && info.Filters == null)
            {
                return new ResultTuple<TagPublisherModel>(new Error(WebServicesErrorCodes.InvalidJsonValueForKey, "filters"));
            }
            publisher.Filters = info.Filters;

            if (info.IsTagKeywordsToAddSet && (info.TagKeywordsToAdd == null))
            {
                return new ResultTuple<TagPublisherModel>(new Error(WebServicesErrorCodes.InvalidJsonValueForKey, "tagKeywordsToAdd"));
            }
            publisher.TagKeywordsToAdd = info.TagKeywordsToAdd;

            if (info.IsTagPropertiesToAddSet && info.TagPropertiesToAdd == null)
            {
                return new ResultTuple<TagPublisherModel>(new Error(WebServicesErrorCodes.InvalidJsonValueForKey, "tagPropertiesToAdd"));
            }
            publisher.TagPropertiesToAdd = info.TagPropertiesToAdd;

            return new ResultTuple<TagPublisherModel>(publisher);
        }

        /// <summary>
        /// Applies the same set-but-null rule to topics only, with a fresh GUID for the model.
        /// </summary>
        private ResultTuple<TopicPublisherModel> ToTopicPublisherModel(TopicsExportInfo info)
        {
            var publisher = new TopicPublisherModel();
            publisher.Id = Guid.NewGuid().ToString();

            if (info.IsTopicsSet && (info.Topics == null))
            {
                return new ResultTuple<TopicPublisherModel>(new Error(WebServicesErrorCodes.InvalidJsonValueForKey, "topics"));
            }
            publisher.Topics = info.Topics;

            return new ResultTuple<TopicPublisherModel>(publisher);
        }

        /// <summary>
        /// Sends a successful HTTP response with no content.
        /// </summary>
        /// <param name="request">The request object.</param>
        private void SendSuccessResponse(IHttpRequest request)
        {
            request.SendResponse(HttpResponse.NoContent);
        }
    }
}
