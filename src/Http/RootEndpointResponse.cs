using Newtonsoft.Json;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Provides the currently supported operations of the cloud connector web service.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class RootEndpointResponse
    {
        /// <summary>
        /// The supported operations for v1.
        /// </summary>
        [JsonProperty("v1")]
        public V1Operations V1 { get; set; }

        /// <summary>
        /// The current version of the cloud connector.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
