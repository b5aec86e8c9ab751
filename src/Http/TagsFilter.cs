using Newtonsoft.Json;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Collection of filters for tags.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class TagsFilter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TagsFilter"/> class.
        /// </summary>
        public TagsFilter()
        {
            this.Rules = new List<Rule>();
        }

        /// <summary>
        /// Gets or sets the operation.
        /// </summary>
        /// <value>
        /// The operation.
        /// </value>
        [JsonProperty("operation", Required = Required.Always)]
        public FilterOperation Operation { get; set; }

        /// <summary>
        /// Gets or sets the rules.
        /// </summary>
        /// <value>
        /// The rules.
        /// </value>
        [JsonProperty("rules", Required = Required.Always)]
        public List<Rule> Rules { get; set; }
    }
}
