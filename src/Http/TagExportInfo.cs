using Newtonsoft.Json;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Information about the tags to publish.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class TagExportInfo
    {
        private TagsFilter _filters;
        private List<string> _tagKeywordsToAdd;
        private Dictionary<string, string> _tagPropertiesToAdd;

        /// <summary>
        /// Gets a value indicating whether this object is filters set.
        /// </summary>
        /// <value>
        ///   Whether the filter is a valid field value.
        /// </value>
        [JsonIgnore]
        public bool IsFiltersSet { get; private set; } = false;

        /// <summary>
        /// Gets or sets the filters.
        /// </summary>
        /// <value>
        /// The filters.
        /// </value>
        [JsonProperty("filters")]
        public TagsFilter Filters
        {
            get
            {
                return this._filters;
            }
            set
            {
                this._filters = value;
                this.IsFiltersSet = true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this object is tag keywords to add set.
        /// </summary>
        /// <value>
        ///   Whether tag keywords to add is a valid field value.
        /// </value>
        [JsonIgnore]
        public bool IsTagKeywordsToAddSet { get; private set; } = false;

        /// <summary>
        /// Keywords to add when publishing a tag to the cloud.
        /// </summary>
        [JsonProperty("tagKeywordsToAdd")]
        public List<string> TagKeywordsToAdd
        {
            get
            {
                return this._tagKeywordsToAdd;
            }
            set
            {
                this._tagKeywordsToAdd = value;
                this.IsTagKeywordsToAddSet = true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this object is tag properties to add set.
        /// </summary>
        /// <value>
        ///   Whether tag properties to add is a valid field value.
        /// </value>
        [JsonIgnore]
        public bool IsTagPropertiesToAddSet { get; private set; } = false;

        /// <summary>
        /// Properties to add when publishing a tag to the cloud.
        /// </summary>
        [JsonProperty("tagPropertiesToAdd")]
        public Dictionary<string, string> TagPropertiesToAdd
        {
            get
            {
                return this._tagPropertiesToAdd;
            }
            set
            {
                this._tagPropertiesToAdd = value;
                this.IsTagPropertiesToAddSet = true;
            }
        }

        /// <summary>
        /// Returns whether this object bindables set.
        /// </summary>
        /// <returns>
        /// True if it should be serialized, false otherwise.
        /// </returns>
        public bool ShouldSerializeFilters()
        {
            return IsFiltersSet;
        }

        /// <summary>
        /// Returns whether this object bindables set.
        /// </summary>
        /// <returns>
        /// True if it should be serialized, false otherwise.
        /// </returns>
        public bool ShouldSerializeTagKeywordsToAdd()
        {
            return IsTagKeywordsToAddSet;
        }

        /// <summary>
        /// Returns whether this object bindables set.
        /// </summary>
        /// <returns>
        /// True if it should be serialized, false otherwise.
        /// </returns>
        public bool ShouldSerializeTagPropertiesToAdd()
        {
            return IsTagPropertiesToAddSet;
        }
    }
}
