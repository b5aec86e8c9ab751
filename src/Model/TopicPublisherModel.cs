using Newtonsoft.Json;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.CloudConnector.Model
{
    /// <summary>
    /// Represents a topic publisher.
    /// </summary>
    public class TopicPublisherModel
    {
        /// <summary>
        /// Identifier of the cloudconnector service.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Unique id of the cloud session.
        /// </summary>
        [JsonProperty("cloudSessionId")]
        public string CloudSessionId { get; set; }

        /// <summary>
        /// List of topics to publish.
        /// </summary>
        [JsonProperty("topics")]
        public List<string> Topics { get; set; }
    }
}
