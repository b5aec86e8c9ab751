using Newtonsoft.Json;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Information about topics to publish.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class TopicsExportInfo
    {
        private List<string> _topics;

        /// <summary>
        /// Gets a value indicating whether this object is topics set.
        /// </summary>
        /// <value>
        ///   Whether topics is a valid field value.
        /// </value>
        [JsonIgnore]
        public bool IsTopicsSet { get; private set; } = false;

        /// <summary>
        /// The topics to publish.
        /// </summary>
        [JsonProperty("topics")]
        public List<string> Topics
        {
            get
            {
                return this._topics;
            }
            set
            {
                this._topics = value;
                this.IsTopicsSet = true;
            }
        }

        /// <summary>
        /// Returns whether this object bindables set.
        /// </summary>
        /// <returns>
        /// True if it should be serialized, false otherwise.
        /// </returns>
        public bool ShouldSerializeTopics()
        {
            return IsTopicsSet;
        }
    }
}
