// Stand-in for the platform SDK's web-service layer: the web server hands a request to the service's
// HttpHandler over the bus, which calls the target's method by operation name.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    public static class HttpUtility
    {
        public static string SerializeObject(object value) => JsonConvert.SerializeObject(value);

        public static T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public class Operation
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpAuthAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class HttpRequestDataAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpResponseDataAttribute : Attribute
    {
        public HttpResponseDataAttribute(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode NotFound = ErrorCode.Register("WebServices", nameof(NotFound), "The requested resource was not found.", HttpStatusCode.NotFound, -251040);
        public static readonly ErrorCode Unauthorized = ErrorCode.Register("WebServices", nameof(Unauthorized), "The caller is not authorized for this operation.", HttpStatusCode.Unauthorized, -251041);
        public static readonly ErrorCode InvalidJsonValueForKey = ErrorCode.Register("WebServices", nameof(InvalidJsonValueForKey), "The value of the key '{0}' is not valid.", HttpStatusCode.BadRequest, -251042);
        public static readonly ErrorCode InvalidRequestBody = ErrorCode.Register("WebServices", nameof(InvalidRequestBody), "The request body is not valid: {0}", HttpStatusCode.BadRequest, -251043);
        public static readonly ErrorCode InternalError = ErrorCode.Register("WebServices", nameof(InternalError), "Internal error: {0}", HttpStatusCode.InternalServerError, -251044);
    }

    /// <summary>An error as a web response carries it, with the errors it holds.</summary>
    public class HttpError
    {
        public HttpError(Error error)
        {
            Name = $"{error.Code.Category}.{error.Code.Name}";
            Code = error.Code.Code;
            Message = error.Message;
            Args = error.Args.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        }

        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("code")]
        public int Code { get; }

        [JsonProperty("message")]
        public string Message { get; }

        [JsonProperty("args")]
        public List<string> Args { get; }

        [JsonProperty("resourceType", NullValueHandling = NullValueHandling.Ignore)]
        public string ResourceType { get; private set; }

        [JsonProperty("resourceId", NullValueHandling = NullValueHandling.Ignore)]
        public string ResourceId { get; private set; }

        [JsonProperty("innerErrors")]
        public List<HttpError> InnerErrors { get; } = new List<HttpError>();

        public void AddInnerError(Error error, string resourceType, string resourceId)
        {
            InnerErrors.Add(new HttpError(error) { ResourceType = resourceType, ResourceId = resourceId });
        }
    }

    /// <summary>A status code and its JSON body (null for none).</summary>
    public class HttpResponse : Message
    {
        public static HttpResponse NoContent => new HttpResponse(HttpStatusCode.NoContent, null);

        [JsonConstructor]
        public HttpResponse(HttpStatusCode statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body;
        }

        public HttpResponse(Error error)
            : this(error.Code.HttpStatus, JsonConvert.SerializeObject(new HttpError(error)))
        {
        }

        public HttpStatusCode StatusCode { get; }
        public string Body { get; }
    }

    public interface IHttpRequest
    {
        AuthResult AuthResult { get; }
        void SendResponse(HttpResponse response);
    }

    /// <summary>What the web server sends to a service: the operation, its path values and its body.</summary>
    public class WebServiceRequest : RequestMessage
    {
        public WebServiceRequest(string serviceName, string operation, List<string> pathValues, string body)
        {
            Header.MessageName = HttpRequestName(serviceName);
            Operation = operation;
            PathValues = pathValues;
            Body = body;
        }

        public string Operation { get; }
        public List<string> PathValues { get; }
        public string Body { get; }

        public static string HttpRequestName(string serviceName) => serviceName + ".HttpRequest";
    }

    public class HttpHandler<T> : IDisposable where T : class
    {
        private readonly MessageService _messageService;
        private readonly MessageSubscriber _workSubscriber;
        private readonly T _target;

        public HttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, T target)
        {
            _messageService = messageService;
            _workSubscriber = workSubscriber;
            _target = target;
            _messageService.RegisterResponder(WebServiceRequest.HttpRequestName(workSubscriber.Name), message => Handle(message).ToGenericMessage());
        }

        private HttpResponse Handle(GenericMessage message)
        {
            var webRequest = message.To<WebServiceRequest>();
            var method = typeof(T).GetMethod(webRequest.Operation ?? string.Empty);
            if (method == null)
            {
                return new HttpResponse(new Error(WebServicesErrorCodes.NotFound));
            }

            var request = new HttpRequest();
            if (method.GetCustomAttribute<HttpAuthAttribute>() != null)
            {
                request.AuthResult = _workSubscriber.AuthHandler?.Authenticate(message.Header.ApiKey);
                if (request.AuthResult == null)
                {
                    return new HttpResponse(new Error(WebServicesErrorCodes.Unauthorized));
                }
            }

            var pathValues = new Queue<string>(webRequest.PathValues ?? new List<string>());
            var arguments = new List<object>();
            foreach (var parameter in method.GetParameters())
            {
                if (parameter.ParameterType == typeof(IHttpRequest))
                {
                    arguments.Add(request);
                }
                else if (parameter.GetCustomAttribute<HttpRequestDataAttribute>() != null)
                {
                    try
                    {
                        arguments.Add(webRequest.Body == null ? null : JsonConvert.DeserializeObject(webRequest.Body, parameter.ParameterType));
                    }
                    catch (JsonException e)
                    {
                        return new HttpResponse(new Error(WebServicesErrorCodes.InvalidRequestBody, e.Message));
                    }
                }
                else
                {
                    arguments.Add(pathValues.Count > 0 ? pathValues.Dequeue() : null);
                }
            }

            object result;
            try
            {
                result = method.Invoke(_target, arguments.ToArray());
            }
            catch (TargetInvocationException e)
            {
                return new HttpResponse(new Error(WebServicesErrorCodes.InternalError, e.InnerException?.Message));
            }
            return request.Response ?? new HttpResponse(
                method.GetCustomAttribute<HttpResponseDataAttribute>()?.StatusCode ?? HttpStatusCode.OK,
                method.ReturnType == typeof(void) ? null : HttpUtility.SerializeObject(result));
        }

        public void Shutdown()
        {
            _messageService.UnregisterResponder(WebServiceRequest.HttpRequestName(_workSubscriber.Name));
        }

        public void Dispose()
        {
            Shutdown();
        }

        private sealed class HttpRequest : IHttpRequest
        {
            public AuthResult AuthResult { get; set; }
            public HttpResponse Response { get; private set; }

            public void SendResponse(HttpResponse response)
            {
                Response = response;
            }
        }
    }
}
