using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using System.Net.Http;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// The supported operation endpoints.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class V1OperationsOperations
    {
        /// <summary>
        /// Gets or sets a value indicating whether sessions are able to be queried.
        /// </summary>
        [JsonProperty("getSessions")]
        public Operation GetSessions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether sessions are able to be modified.
        /// </summary>
        [JsonProperty("modifySessions")]
        public Operation ModifySessions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether topics are able to be previewed.
        /// </summary>
        [JsonProperty("previewTags")]
        public Operation PreviewTags { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether tags are able to be queried.
        /// </summary>
        [JsonProperty("getTags")]
        public Operation GetTags { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether tags are able to be modified.
        /// </summary>
        [JsonProperty("modifyTags")]
        public Operation ModifyTags { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether messages are able to be queried.
        /// </summary>
        [JsonProperty("getMessages")]
        public Operation GetMessages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether messages are able to be modified.
        /// </summary>
        [JsonProperty("modifyMessages")]
        public Operation ModifyMessages { get; set; }
    }
}
