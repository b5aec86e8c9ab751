// Stand-in for the platform's service host: it composes a service plug-in through MEF, answers its
// configuration request from <config dir>/<section>.json, carries web requests to it over the bus,
// and stands in for the platform's tag, alarm and user-message services around it.
using NationalInstruments.Skyline.Alarms.AlarmInstanceMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;

namespace Stubs.ServiceHost
{
    public sealed class ServiceHost : IDisposable
    {
        private readonly TextWriter _output;
        private readonly MessageService _bus = new MessageService();
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private readonly ConcurrentDictionary<string, string> _alarmInstances = new ConcurrentDictionary<string, string>();
        private readonly TagService _tagService;
        private CompositionContainer _container;
        private ManagedServiceBase _service;
        private string _serviceName;

        public ServiceHost(TextWriter output)
        {
            _output = TextWriter.Synchronized(output);
            _tagService = new TagService(_bus);
            // The signed-in user of the web requests: every action on every resource.
            UserApiKey = GetSessionKey(new AuthStatement(new[] { "*" }, new[] { "*" }, "*"));
        }

        public string UserApiKey { get; }

        /// <summary>Gives a session key that carries one policy of these statements.</summary>
        public static string GetSessionKey(params AuthStatement[] statements)
        {
            return new UserServicesFacadeFactory(new TraceLogger("ServiceHost")).Create().GetSessionKey(null, new[] { new AuthPolicy(statements) });
        }

        /// <summary>Composes the plug-in whose Option is given and configures it; true once it is live.</summary>
        public bool Start(string option, string configDirectory)
        {
            _bus.RegisterResponder(nameof(ConfigurationGetSectionsRequest), message => new ConfigurationGetSectionsResponse
            {
                Sections = message.To<ConfigurationGetSectionsRequest>().Sections
                    .Where(name => File.Exists(Path.Combine(configDirectory, name + ".json")))
                    .Select(name => new SectionKeyValues
                    {
                        Name = name,
                        KeyValues = ((JObject)JObject.Parse(File.ReadAllText(Path.Combine(configDirectory, name + ".json")))[name])?
                            .Properties().ToDictionary(x => x.Name, x => (string)x.Value),
                    }).ToList(),
            }.ToGenericMessage());
            _bus.Subscribe(nameof(ConfigurationErrorBroadcast), message =>
            {
                var broadcast = message.To<ConfigurationErrorBroadcast>();
                _output.WriteLine($"configuration error: {broadcast.ServiceName}: {broadcast.Error}");
            });
            _bus.RegisterResponder(nameof(AlarmInstanceCreateOrUpdateRequest), message =>
            {
                var request = message.To<AlarmInstanceCreateOrUpdateRequest>();
                var transition = request.Transition.TransitionType == AlarmTransitionType.SetAlarm ? "SET" : "CLEAR";
                _output.WriteLine($"alarm {transition} {request.AlarmId} {request.DisplayName}: {request.Description}");
                var instanceId = _alarmInstances.GetOrAdd(request.AlarmId, _ => Guid.NewGuid().ToString());
                return new AlarmInstanceCreateOrUpdateResponse { InstanceId = instanceId }.ToGenericMessage();
            });

            _container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "NationalInstruments.*.dll"));
            _container.ComposeExportedValue(_shutdownEvent);
            var export = _container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .FirstOrDefault(x => Equals(x.Metadata["Option"], option));
            if (export == null)
            {
                _output.WriteLine($"no service has the option {option}");
                return false;
            }
            _serviceName = (string)export.Metadata["ServiceName"];
            _service = export.Value;
            return _service.CurrentState == ServiceState.Live;
        }

        /// <summary>Runs one command line and gives what it answers.</summary>
        public string Execute(string line, string apiKey = null)
        {
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "tag" when words.Length >= 4:
                    _tagService.Write(words[1], words[2], words[3], words.ElementAtOrDefault(4));
                    return "ok";
                case "delete-tag" when words.Length >= 2:
                    return _tagService.Delete(words[1], words.ElementAtOrDefault(2)) ? "ok" : $"no tag {words[1]}";
                case "message" when words.Length >= 3:
                    var topicAndText = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                    _bus.PublishUserMessage(topicAndText[1], topicAndText[2]);
                    return "ok";
            }

            var bodyStart = line.IndexOfAny(new[] { '{', '[' });
            var body = bodyStart < 0 ? null : line.Substring(bodyStart);
            var pathValues = (bodyStart < 0 ? line : line.Substring(0, bodyStart)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
            var request = new WebServiceRequest(_serviceName, words[0], pathValues, body);
            request.Header.ApiKey = apiKey ?? UserApiKey;
            var response = _bus.Request(request.ToGenericMessage())?.To<HttpResponse>();
            return response == null ? "no service answers web requests" : $"{(int)response.StatusCode} {response.Body}".TrimEnd();
        }

        /// <summary>
        /// Sets the shutdown event and disposes the container, which lets the service shut down and
        /// disposes it, live or not.
        /// </summary>
        public void Dispose()
        {
            _shutdownEvent.Set();
            _container?.Dispose();
        }
    }
}
