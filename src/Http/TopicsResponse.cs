using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Represents a list of topics.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class TopicsResponse
    {
        /// <summary>
        /// List of topics.
        /// </summary>
        [JsonProperty("topics")]
        public List<string> Topics { get; set; }
    }
}
