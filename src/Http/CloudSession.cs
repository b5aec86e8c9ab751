using Newtonsoft.Json;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Represents a Cloud Session.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class CloudSession
    {
        /// <summary>
        /// Identifier of the cloud service.
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        /// <summary>
        /// Name of the cloud session.
        /// </summary>
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        /// <summary>
        /// How many tags are being mirrored from the cloud.
        /// </summary>
        [JsonProperty("numberOfTags", Required = Required.Always)]
        public int NumberOfTags { get; set; }

        /// <summary>
        /// How many topics are being published to the cloud.
        /// </summary>
        [JsonProperty("numberOfTopics", Required = Required.Always)]
        public int NumberOfTopics { get; set; }
    }
}
