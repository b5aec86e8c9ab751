// Stand-in for the platform SDK's message bus: one in-process bus shared by the service host and
// the services it loads. Only the members that the service calls, plus what the host needs to
// reach it.
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    /// <summary>
    /// Carries messages between the service and the host inside one process. MessageService keeps
    /// its subscribers, responders and consumers in static lists, so every instance shares them. A
    /// typed Message becomes a GenericMessage that holds its type name, its API key and a UTF-8
    /// JSON body, and To&lt;T&gt; reads the body back and copies the key. Broadcast and
    /// PublishUserMessage copy the matching callbacks or consumers under the lock and call them
    /// outside it. Request calls the one responder for the request's name, and the latest
    /// registration replaces any earlier one. A consumer receives user messages only between
    /// StartHandlingMessages and Dispose, and only for topics bound as "User.Messages.{topic}".
    /// </summary>
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);
        void Log(TracePoint tracePoint, string message);
        void Error(string format, params object[] args);
    }
}

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    public class AuthResult
    {
        public IEnumerable<SkylineUtilities.Auth.AuthPolicy> Policies { get; set; }
    }

    /// <summary>
    /// Resolves the API key of a request to the policies that the user services gave it.
    /// </summary>
    public class ApiKeyAuthHandler
    {
        public ApiKeyAuthHandler(ITraceLogger traceLogger)
        {
        }

        /// <summary>Returns null for an unknown key.</summary>
        public AuthResult Authenticate(string apiKey)
        {
            var policies = SkylineUtilities.Auth.UserServicesFacade.GetPolicies(apiKey);
            return policies == null ? null : new AuthResult { Policies = policies };
        }
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    public class TracePoint
    {
        public TracePoint(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>Writes trace lines to standard error.</summary>
    public class TraceLogger : ITraceLogger
    {
        private readonly string _name;

        public TraceLogger(string name)
        {
            _name = name;
        }

        public TracePoint MakeTracePoint(string name) => new TracePoint(name);

        public void Log(TracePoint tracePoint, string message) => Console.Error.WriteLine($"[{tracePoint?.Name ?? _name}] {message}");

        public void Error(string format, params object[] args) => Console.Error.WriteLine($"[{_name}] error: " + string.Format(CultureInfo.InvariantCulture, format, args));
    }

    public class ErrorCode
    {
        private ErrorCode(string category, string name, string messageFormat, HttpStatusCode httpStatus, int code)
        {
            Category = category;
            Name = name;
            MessageFormat = messageFormat;
            HttpStatus = httpStatus;
            Code = code;
        }

        public string Category { get; }
        public string Name { get; }
        public string MessageFormat { get; }
        public HttpStatusCode HttpStatus { get; }
        public int Code { get; }

        public static ErrorCode Register(string category, string name, string messageFormat, HttpStatusCode httpStatus, int code)
        {
            return new ErrorCode(category, name, messageFormat, httpStatus, code);
        }
    }

    public class Error
    {
        public Error(ErrorCode code, params object[] args)
        {
            Code = code;
            Args = args ?? Array.Empty<object>();
        }

        public ErrorCode Code { get; }
        public object[] Args { get; }
        public string Message => string.Format(CultureInfo.InvariantCulture, Code.MessageFormat, Args);
    }

    public class ResultTuple<T>
    {
        public ResultTuple(T result)
        {
            Result = result;
        }

        public ResultTuple(Error error)
        {
            Error = error;
        }

        public T Result { get; }
        public Error Error { get; }
        public bool HasError => Error != null;
    }

    public class MessageHeader
    {
        public string MessageName { get; set; }
        public string ApiKey { get; set; }
    }

    /// <summary>What crosses the bus: a header and a JSON body.</summary>
    public class GenericMessage
    {
        public MessageHeader Header { get; set; } = new MessageHeader();
        public byte[] BodyBytes { get; set; }
    }

    /// <summary>A typed message; its name is its type name and its body its JSON.</summary>
    public abstract class Message
    {
        protected Message()
        {
            Header.MessageName = GetType().Name;
        }

        [JsonIgnore]
        public MessageHeader Header { get; } = new MessageHeader();

        public GenericMessage ToGenericMessage()
        {
            return new GenericMessage
            {
                Header = new MessageHeader { MessageName = Header.MessageName, ApiKey = Header.ApiKey },
                BodyBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)),
            };
        }
    }

    public abstract class RequestMessage : Message
    {
    }

    public static class GenericMessageExtensions
    {
        public static T To<T>(this GenericMessage message) where T : Message
        {
            var result = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(message.BodyBytes));
            result.Header.ApiKey = message.Header.ApiKey;
            return result;
        }
    }

    public enum ServiceState
    {
        UpdatingConfiguration,
        Live,
    }

    /// <summary>
    /// The process-wide bus: broadcasts by message name, synchronous requests answered by the one
    /// responder registered for the request's name, and user messages routed to consumers by binding.
    /// </summary>
    public class MessageService
    {
        private static readonly object Sync = new object();
        private static readonly List<KeyValuePair<string, Action<GenericMessage>>> Subscribers = new List<KeyValuePair<string, Action<GenericMessage>>>();
        private static readonly Dictionary<string, Func<GenericMessage, GenericMessage>> Responders = new Dictionary<string, Func<GenericMessage, GenericMessage>>();
        private static readonly List<AmqpConsumer> Consumers = new List<AmqpConsumer>();

        public void Subscribe(string messageName, Action<GenericMessage> callback)
        {
            lock (Sync)
            {
                Subscribers.Add(new KeyValuePair<string, Action<GenericMessage>>(messageName, callback));
            }
        }

        public void Unsubscribe(Action<GenericMessage> callback)
        {
            lock (Sync)
            {
                Subscribers.RemoveAll(x => x.Value == callback);
            }
        }

        public void Broadcast(GenericMessage message)
        {
            List<Action<GenericMessage>> callbacks;
            lock (Sync)
            {
                callbacks = Subscribers.Where(x => x.Key == message.Header.MessageName).Select(x => x.Value).ToList();
            }
            callbacks.ForEach(callback => callback(message));
        }

        public void RegisterResponder(string messageName, Func<GenericMessage, GenericMessage> responder)
        {
            lock (Sync)
            {
                Responders[messageName] = responder;
            }
        }

        public void UnregisterResponder(string messageName)
        {
            lock (Sync)
            {
                Responders.Remove(messageName);
            }
        }

        /// <summary>Returns null when nothing answers the request.</summary>
        public GenericMessage Request(GenericMessage request)
        {
            Func<GenericMessage, GenericMessage> responder;
            lock (Sync)
            {
                Responders.TryGetValue(request.Header.MessageName, out responder);
            }
            return responder?.Invoke(request);
        }

        /// <summary>Delivers a user message to every consumer bound to its topic.</summary>
        public void PublishUserMessage(string topic, string text)
        {
            List<AmqpConsumer> consumers;
            lock (Sync)
            {
                consumers = Consumers.Where(x => x.IsBound(AmqpConsumer.UserMessageBinding(topic))).ToList();
            }
            foreach (var consumer in consumers)
            {
                consumer.Deliver(new GenericMessage
                {
                    Header = new MessageHeader { MessageName = topic },
                    BodyBytes = Encoding.UTF8.GetBytes(text),
                });
            }
        }

        internal static void SetConsumer(AmqpConsumer consumer, bool active)
        {
            lock (Sync)
            {
                Consumers.Remove(consumer);
                if (active)
                {
                    Consumers.Add(consumer);
                }
            }
        }
    }

    public class MessageSubscriberBuilder
    {
        public MessageSubscriberBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Func<ITraceLogger, ApiKeyAuthHandler> CreateAuthHandler { get; set; }
    }

    public class MessageSubscriber
    {
        public MessageSubscriber(MessageSubscriberBuilder builder, ITraceLogger traceLogger)
        {
            Name = builder.Name;
            AuthHandler = builder.CreateAuthHandler?.Invoke(traceLogger);
        }

        public string Name { get; }
        public ApiKeyAuthHandler AuthHandler { get; }
    }

    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool NoConfigurationRequest { get; set; }
        public List<string> ConfigurationSections { get; set; } = new List<string>();
        public MessageSubscriberBuilder WorkSubscriberBuilder { get; set; }
    }

    /// <summary>
    /// The service lifecycle: Initialize asks the configuration service for the sections, hands them
    /// to TrySetConfiguration and, on success, goes live (an error is broadcast to the configuration
    /// service instead); the shutdown event leads to Shutdown.
    /// </summary>
    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;
        private readonly ManualResetEvent _shutdownEvent;
        private readonly Thread _shutdownThread;
        private readonly List<Action<GenericMessage>> _callbacks = new List<Action<GenericMessage>>();

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            _shutdownEvent = shutdownEvent;
            TraceLogger = new TraceLogger(builder.Name);
            MessageService = new MessageService();
            WorkSubscriber = new MessageSubscriber(builder.WorkSubscriberBuilder ?? new MessageSubscriberBuilder(builder.Name), TraceLogger);
            InstanceSubscriber = new MessageSubscriber(new MessageSubscriberBuilder(builder.Name), TraceLogger);
            _shutdownThread = new Thread(() =>
            {
                _shutdownEvent.WaitOne();
                Shutdown();
            }) { IsBackground = true };
        }

        public ServiceState CurrentState { get; protected set; } = ServiceState.UpdatingConfiguration;
        protected ITraceLogger TraceLogger { get; }
        protected MessageService MessageService { get; }
        protected MessageSubscriber WorkSubscriber { get; }
        protected MessageSubscriber InstanceSubscriber { get; }

        protected void Initialize()
        {
            var sections = new List<SectionKeyValues>();
            if (!_builder.NoConfigurationRequest)
            {
                var response = PublishSynchronousMessage(new ConfigurationGetSectionsRequest(_builder.ConfigurationSections));
                sections = response?.To<ConfigurationGetSectionsResponse>().Sections ?? sections;
            }

            var error = TrySetConfiguration(sections);
            if (error == null)
            {
                GoLive();
            }
            else
            {
                TraceLogger.Error("Configuration failed: {0}", error.Message);
                MessageService.Broadcast(new ConfigurationErrorBroadcast(_builder.Name, new HttpError(error)).ToGenericMessage());
            }
            _shutdownThread.Start();
        }

        protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

        protected virtual void GoLive()
        {
            CurrentState = ServiceState.Live;
        }

        protected virtual void Shutdown()
        {
            _callbacks.ForEach(MessageService.Unsubscribe);
        }

        protected void RegisterInstanceSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            _callbacks.Add(callback);
            MessageService.Subscribe(messageType.Name, callback);
        }

        protected GenericMessage PublishSynchronousMessage(RequestMessage request)
        {
            return MessageService.Request(request.ToGenericMessage());
        }

        /// <summary>Once the shutdown event is set, waits for Shutdown before disposing.</summary>
        public void Dispose()
        {
            if (_shutdownThread.IsAlive && _shutdownEvent.WaitOne(0))
            {
                _shutdownThread.Join();
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class AmqpConsumerBuilder
    {
        public AmqpConsumerBuilder(string name, Action<GenericMessage> callback)
        {
            Name = name;
            Callback = callback;
        }

        public string Name { get; }
        public Action<GenericMessage> Callback { get; }
    }

    /// <summary>Receives the user messages whose binding it holds, once it handles messages.</summary>
    public class AmqpConsumer : IDisposable
    {
        private readonly AmqpConsumerBuilder _builder;
        private readonly HashSet<string> _bindings = new HashSet<string>();

        public AmqpConsumer(AmqpConsumerBuilder builder)
        {
            _builder = builder;
        }

        internal static string UserMessageBinding(string topic) => $"User.Messages.{topic}";

        public void StartHandlingMessages() => MessageService.SetConsumer(this, true);

        public void RegisterBinding(string prefix, string exchange, string topic)
        {
            lock (_bindings)
            {
                _bindings.Add($"{prefix}.{exchange}.{topic}");
            }
        }

        public void UnregisterBinding(string prefix, string exchange, string topic)
        {
            lock (_bindings)
            {
                _bindings.Remove($"{prefix}.{exchange}.{topic}");
            }
        }

        internal bool IsBound(string binding)
        {
            lock (_bindings)
            {
                return _bindings.Contains(binding);
            }
        }

        internal void Deliver(GenericMessage message) => _builder.Callback(message);

        public void Dispose() => MessageService.SetConsumer(this, false);
    }

    public static class UserMessages
    {
        /// <summary>A topic is not empty and holds no white space and no '*' or '#'.</summary>
        public static bool IsValidTopic(string topic)
        {
            return !string.IsNullOrEmpty(topic) && !topic.Any(c => char.IsWhiteSpace(c) || c == '*' || c == '#');
        }
    }
}
