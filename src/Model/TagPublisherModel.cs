using NationalInstruments.Skyline.CloudConnector.Http;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.CloudConnector.Model
{
    /// <summary>
    /// Represents a Tag Publisher.
    /// </summary>
    public class TagPublisherModel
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
        /// Name of the filter to filter out tags to publish.
        /// </summary>
        [JsonProperty("filter")]
        public TagsFilter Filters { get; set; }

        /// <summary>
        /// List of keywords that needs to be added to the tag when publishing.
        /// </summary>
        [JsonProperty("tagKeywordsToAdd")]
        public List<string> TagKeywordsToAdd { get; set; }

        /// <summary>
        /// Tag properties to be added to the tag when publishing.
        /// </summary>
        [JsonProperty("tagPropertiesToAdd")]
        public Dictionary<string, string> TagPropertiesToAdd { get; set; }
    }
}
