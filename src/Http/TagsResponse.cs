using Newtonsoft.Json;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Represents a list of tags.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class TagsResponse
    {
        /// <summary>
        /// Filters to filter out tags to publish.
        /// </summary>
        [JsonProperty("filters")]
        public TagsFilter Filters { get; set; }

        /// <summary>
        /// List of keywords to add the tag.
        /// </summary>
        [JsonProperty("tagKeywordsToAdd")]
        public List<string> TagKeywordsToAdd { get; set; }

        /// <summary>
        /// Tag properties to add to the tag.
        /// </summary>
        [JsonProperty("tagPropertiesToAdd")]
        public Dictionary<string, string> TagPropertiesToAdd { get; set; }

        /// <summary>
        /// List of chosen tags.
        /// </summary>
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }
    }
}
