using Newtonsoft.Json;
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.CloudConnector.Http;
using NationalInstruments.Skyline.CloudConnector.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.CloudConnector
{
    /// <summary>
    /// Provides interface and implementation access to publish topic.
    /// </summary>
    public class TopicPublisher : IDisposable
    {
        #region Attributes

        private const string BufferOverflowAlarmId = "BufferOverflow";
        private const string CloudAlarmId = "SystemLinkCloudError";
        private const string UserBindingPrefix = "User";
        private const string MessagesBindingPrefix = "Messages";
        private readonly CloudConnectorService _service;
        private Session _session;
        private ListConcurrent<string> _topics;
        private bool? _isBufferOverflowAlarmSet;
        private bool? _isCloudAlarmSet;
        private ConcurrentQueue<GenericMessage> _buffer;
        private Task _publishTask;
        private CancellationTokenSource _cancelPublishing;
        private string _token;
        private readonly HttpClient _client = new HttpClient();
        private AmqpConsumer _amqp;

        /// <summary>
        /// Identifier of the topic publisher.
        /// </summary>
        public string Id { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes an instance of <see cref="TopicPublisher"/> class.
        /// </summary>
        public TopicPublisher(Session session, CloudConnectorService service)
        {
            Id = Guid.NewGuid().ToString();
            _session = session;
            _service = service;

            _topics = new ListConcurrent<string>();
            _buffer = new ConcurrentQueue<GenericMessage>();
            _cancelPublishing = new CancellationTokenSource();

            CreateMessageListener();
        }

        /// <summary>
        /// Initializes an instance of <see cref="TopicPublisher"/> class.
        /// </summary>
        public TopicPublisher(Session session, CloudConnectorService service, TopicPublisherModel model)
        {
            // Reusing the stored Id keeps the publisher identity, and the consumer named after it,
            // stable across reloads of the saved model.
            Id = model.Id;
            _session = session;
            _service = service;

            _topics = new ListConcurrent<string>();
            // Topics must be loaded before CreateMessageListener so that each one gets a binding
            // there.
            _topics.Write(model.Topics);

            _buffer = new ConcurrentQueue<GenericMessage>();
            _cancelPublishing = new CancellationTokenSource();

            CreateMessageListener();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Creates AmqpSubscriber and registers binding.
        /// </summary>
        private void CreateMessageListener()
        {
            // The consumer is keyed by the publisher Id, which callbacks then feed into the shared
            // buffer.
            var amqpBuilder = new AmqpConsumerBuilder(Id, AmqpCallback);
            _amqp = new AmqpConsumer(amqpBuilder);
            _amqp.StartHandlingMessages();
            // With the parameterless constructor the topic list is still empty here, so no
            // bindings are registered until UpdateModel adds topics.
            foreach (var topic in _topics.GetCopy())
            {
                _amqp.RegisterBinding(UserBindingPrefix, MessagesBindingPrefix, topic);
            }

            // The publish loop starts after the consumer and bindings exist. It runs until
            // _cancelPublishing is cancelled in Dispose.
            _publishTask = Task.Run(() => TopicPublishCoreAsync(), _cancelPublishing.Token);
        }

        /// <summary>
        /// The link is placed in alarm descriptions so the alarm points at this session's page.
        /// </summary>
        private string SessionLink => $"{_service.GetServerURL()}#cloudconnector/sessions/{_session.Id}";

        public async Task<bool> ValidateAsync()
        {
            // A cached token counts as valid without contacting the service. Only a missing token
            // triggers a request.
            if (_token != null)
            {
                return true;
            }
            await GetNewTokenAsync( ).ConfigureAwait(continueOnCapturedContext: false);
            return _token != null;
        }

        /// <summary>
        /// Gets the count of the topics.
        /// </summary>
        /// <returns></returns>
        public int GetTopicsCount()
        {
            return _topics.Count();
        }

        /// <summary>
        /// Gets <see cref="TopicsResponse"/>.
        /// </summary>
        /// <returns></returns>
        public TopicsResponse GetTopicsResponse()
        {
            var topicsResponse = new TopicsResponse
            {
                Topics = _topics.GetCopy()
            };
            return topicsResponse;
        }

        /// <summary>
        /// Gets <see cref="TopicPublisherModel"/>.
        /// </summary>
        /// <returns></returns>
        public TopicPublisherModel GetModel()
        {
            return new TopicPublisherModel
            {
                Id = Id,
                CloudSessionId = _session.Id,
                Topics = _topics.GetCopy()
            };
        }

        /// <summary>
        /// Publishes topic.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public void AmqpCallback(GenericMessage message)
        {
            // When the buffer is full, the incoming message is dropped rather than queued. The
            // overflow alarm is sent only on the first drop, until the alarm is cleared again.
            if (_buffer.Count >= _service.TopicPublisherBufferValue)
            {
                RaiseAlarm(BufferOverflowAlarmId, Properties.Resources.BufferOverflowAlarmDisplayMessage, string.Format(Properties.Resources.BufferOverflowAlarmDescription, _session.Name, SessionLink));
            }
            else
            {
                _buffer.Enqueue(message);
            }
        }

        /// <summary>
        /// Updates the topic with the new values.
        /// <param name="topicExport"><see cref="TopicPublisherModel"/> with new values.</param>
        /// </summary>
        public Error UpdateModel(TopicPublisherModel topicExport)
        {
            // unsubscribe if any topics are removed
            var topicsToRemove = new List<string>();
            var topicsToAdd = new List<string>();

            // The loop works on a snapshot because topics are removed from _topics while it runs.
            var copy = _topics.GetCopy();
            foreach (var topic in copy)
            {
                if (!topicExport.Topics.Contains(topic))
                {
                    topicsToRemove.Add(topic);
                }
            }

            // Removed topics are unbound first, so messages on them stop arriving before new
            // bindings are added.
            foreach (var topic in topicsToRemove)
            {
                _topics.Remove(topic);
                _amqp.UnregisterBinding(UserBindingPrefix, MessagesBindingPrefix, topic);
            }

            // subscribe if any topics are added
            foreach (var topic in topicExport.Topics)
            {
                // Only topics not already held are added and bound, so unchanged topics keep their
                // existing binding.
                if (!_topics.Contains(topic))
                {
                    topicsToAdd.Add(topic);
                }
            }
            foreach (var topic in topicsToAdd)
            {
                _topics.Add(topic);
                _amqp.RegisterBinding(UserBindingPrefix, MessagesBindingPrefix, topic);
            }

            // Always returns null. Callers cannot get an error from this method.
            return null;
        }


        private async Task<HttpResponseMessage> CheckSessionAndPublishMessageAsync(GenericMessage msg)
        {
            var topic = msg.Header.MessageName;
            // The bus message body is decoded as UTF-8 and sent as a JSON string field, not as raw
            // bytes.
            var message = Encoding.UTF8.GetString(msg.BodyBytes);
            var cloudResponse = await PublishMessageAsync(topic, message).ConfigureAwait(continueOnCapturedContext: false);
            // If the session is not found, generate another temporary token and retry that request
            if (cloudResponse.StatusCode == HttpStatusCode.NotFound)
            {
                cloudResponse.Dispose();
                await GetNewTokenAsync().ConfigureAwait(false);
                cloudResponse = await PublishMessageAsync(topic, message).ConfigureAwait(false);
            }

            return cloudResponse;
        }

        /// <summary>
        /// Publishes the topic to the cloud.
        /// </summary>
        /// <param name="topic">The topic to publish.</param>
        /// <param name="message">The message body to publish.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private async Task<HttpResponseMessage> PublishMessageAsync(string topic, string message)
        {
            // The token is fetched lazily on the first publish. ValidateAsync may already have
            // filled it.
            if (_token == null)
            {
                await GetNewTokenAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            // The request body is a JSON object with exactly the keys "topic" and "message".
            var content = new StringContent(HttpUtility.SerializeObject(new Dictionary<string, string>()
            {
                { "topic", topic },
                { "message", message }
            }), Encoding.UTF8, "application/json");
            // Every publish carries the session API key in addition to the token in the URL.
            content.Headers.Add(Constants.ApiKeyHeaderProperty, _session.DecryptedApiKey);

            // The temporary token forms the session segment of the publish URL. A token refresh
            // therefore changes where later messages are posted.
            var sendMessagesServiceUrl = string.Format("{0}/nimessage/v1/sessions/{1}/messages", _service.MessageApiBaseAddress, _token);

            return await _client.PostAsync(new Uri(sendMessagesServiceUrl), content).ConfigureAwait(false);
        }

        /// <summary>
        /// Generates the temporary access token for publishing messages to cloud.
        /// </summary>
        public async Task GetNewTokenAsync()
        {
            // The session request has an empty JSON body. Only the API key header identifies the
            // caller.
            var content = new StringContent(string.Empty, Encoding.UTF8, "application/json");
            content.Headers.Add(Constants.ApiKeyHeaderProperty, _session.DecryptedApiKey);

            var postMessagesServiceUrl = _service.MessageApiBaseAddress + "/nimessage/v1/sessions";

            using var cloudResponse = await _client.PostAsync(new Uri(postMessagesServiceUrl), content).ConfigureAwait(false);
            if (cloudResponse.StatusCode == HttpStatusCode.OK)
            {
                var responseContent = await cloudResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                var dictResponse = HttpUtility.DeserializeObject<Dictionary<string, string>>(responseContent);
                // The token is replaced only on a 200 response. On any other status the previous
                // value, possibly null, is kept.
                _token = dictResponse["token"];
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Raise the alarm.
        /// </summary>
        /// <param name="alarmId">Id of alarm.</param>
        /// <param name="displayName">Display name of alarm.</param>
        /// <param name="description">Description of the alarm.</param>
        private void RaiseAlarm(string alarmId, string displayName, string description)
        {
            switch (alarmId)
            {
                case BufferOverflowAlarmId:
                    // A null flag means no transition has been sent yet, so the first raise always
                    // goes out.
                    if (!_isBufferOverflowAlarmSet.HasValue || !_isBufferOverflowAlarmSet.Value)
                    {
                        SendAlarm(alarmId, displayName, description, AlarmTransitionType.SetAlarm);
                        _isBufferOverflowAlarmSet = true;
                    }
                    break;
                case CloudAlarmId:
                    if (!_isCloudAlarmSet.HasValue || !_isCloudAlarmSet.Value)
                    {
                        SendAlarm(alarmId, displayName, description, AlarmTransitionType.SetAlarm);
                        _isCloudAlarmSet = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Clear the alarm.
        /// </summary>
        /// <param name="alarmId">Id of alarm.</param>
        /// <param name="displayName">Display name of alarm.</param>
        /// <param name="description">Description of the alarm.</param>
        private void ClearAlarm(string alarmId, string displayName, string description)
        {
            switch (alarmId)
            {
                case BufferOverflowAlarmId:
                    // A null flag also sends a clear. The first successful publish or drain after
                    // construction therefore always reports a clear, even if this instance never
                    // raised the alarm.
                    if (!_isBufferOverflowAlarmSet.HasValue || _isBufferOverflowAlarmSet.Value)
                    {
                        SendAlarm(alarmId, displayName, description, AlarmTransitionType.ClearAlarm);
                        _isBufferOverflowAlarmSet = false;
                    }
                    break;
                case CloudAlarmId:
                    if (!_isCloudAlarmSet.HasValue || _isCloudAlarmSet.Value)
                    {
                        SendAlarm(alarmId, displayName, description, AlarmTransitionType.ClearAlarm);
                        _isCloudAlarmSet = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends the alarm.
        /// </summary>
        /// <param name="alarmId">Id of alarm.</param>
        /// <param name="displayName">Display name of alarm.</param>
        /// <param name="description">Description of the alarm.</param>
        /// <param name="setClear">SetAlarm or ClearAlarm.</param>
        private void SendAlarm(string alarmId, string displayName, string description, AlarmTransitionType setClear)
        {
            AlarmTransition alarmTransition = new AlarmTransition
            {
                OccurredAt = DateTime.UtcNow,
                TransitionType = setClear,
                SeverityLevel = 1
            };

            // The alarm resource id combines the alarm kind with the session id. Each session
            // therefore sets and clears its own alarm instance.
            AlarmInstanceCreateOrUpdateRequest request = new AlarmInstanceCreateOrUpdateRequest(alarmTransition, $"CloudConnector.{alarmId}.{_session.Id}", "CloudConnector", new List<string>(), $"{nameof(TopicPublisher)}.{alarmId}", nameof(TopicPublisher), string.Empty, displayName, description, new Dictionary<string, string>(), new List<string>(), null);

            _service.RaiseAlarm(request);
        }

        /// <summary>
        /// The publish loop polls this flag on every iteration.
        /// </summary>
        private bool CancelPublishing()
        {
            return _cancelPublishing.Token.IsCancellationRequested;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private async Task TopicPublishCoreAsync()
        {
            while (!CancelPublishing())
            {
                // An empty buffer waits 20 ms before checking again.
                if (!_buffer.TryDequeue(out GenericMessage msg))
                {
                    // Sleep to retry after situations when there is no item available instead of having
                    // a tight loop checking if an item is available yet.
                    await Task.Delay(20).ConfigureAwait(continueOnCapturedContext: false);
                }
                else
                {
                    HttpResponseMessage sent;
                    try
                    {
                        sent = await CheckSessionAndPublishMessageAsync(msg).ConfigureAwait(false);
                    }
                    #pragma warning disable CA1031 // Do not catch general exception types
                    catch (Exception e)
                    {
                        // A send that throws (the cloud unreachable, a malformed token reply) loses
                        // this message as a refused one is lost, and the loop goes on.
                        _service.LogMessage($"Error occured while publishing the message to cloud.{e.Message}");
                        await Task.Delay(20).ConfigureAwait(continueOnCapturedContext: false);
                        continue;
                    }
                    #pragma warning restore CA1031 // Do not catch general exception types
                    using var response = sent;
                    // A message that fails to publish, even after the retry, is not put back in
                    // the buffer. The next message is tried after the delay.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        _service.LogMessage($"Error occured while publishing the message to cloud.{response.ToString()}");
                        RaiseAlarm(CloudAlarmId, Properties.Resources.CloudAlarmDisplayMessage, string.Format(Properties.Resources.CloudAlarmDescription, response.StatusCode, _session.Name, SessionLink));
                        // Sleep to retry after situations when there is an error publishing a message instead of having
                        // a tight loop checking if an error resolved.
                        await Task.Delay(20).ConfigureAwait(continueOnCapturedContext: false);
                        // Skipping to the next iteration means the overflow alarm is never cleared
                        // on an iteration that failed to publish.
                        continue;
                    }
                    // This clear is sent only after a 200, so a cloud alarm stays raised until a
                    // publish succeeds.
                    ClearAlarm(CloudAlarmId, Properties.Resources.CloudAlarmDisplayMessage, string.Format(Properties.Resources.CloudAlarmDescription, response.StatusCode, _session.Name, SessionLink));
                }
                // The overflow alarm clears only once the buffer falls below half its capacity,
                // rounded up. This gap keeps the alarm from flickering at the limit. With a
                // capacity of 5, the threshold is Math.Ceiling(2.5) = 3, so the alarm clears once
                // two or fewer messages are waiting.
                if (_buffer.Count < Math.Ceiling(_service.TopicPublisherBufferValue / 2.0))
                {
                    ClearAlarm(BufferOverflowAlarmId, Properties.Resources.BufferOverflowAlarmDisplayMessage, string.Format(Properties.Resources.BufferOverflowAlarmDescription, _session.Name, SessionLink));
                }
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Implements the <see cref="IDisposable"/> pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implements the <see cref="IDisposable"/> pattern.
        /// </summary>
        /// <param name="disposing">Whether the method call is occuring
        /// from explicit disposal or finalization.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Cancellation only sets the flag that the publish loop checks on each pass. WaitAny
            // blocks until the current publish or 20 ms delay finishes and the loop exits, and
            // does not rethrow a fault of the loop, so the members below are still disposed.
            _cancelPublishing.Cancel();
            Task.WaitAny(_publishTask);

            // Managed members are disposed only on explicit disposal, and only after the publish
            // task has stopped using them.
            if (disposing)
            {
                _topics.Dispose();
                _client.Dispose();
                _amqp.Dispose();
                _publishTask.Dispose();
                _cancelPublishing.Dispose();
            }
        }

        #endregion
    }
}
