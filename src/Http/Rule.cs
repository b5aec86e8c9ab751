using Newtonsoft.Json;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Rule used to filter out tags.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class Rule
    {
        /// <summary>
        /// Gets or sets the property.
        /// </summary>
        /// <value>
        /// The property.
        /// </value>
        [JsonProperty("property", Required = Required.Always)]
        public FilterRuleProperty Property { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        [JsonProperty("value", Required = Required.Always)]
        public string Value { get; set; }
    }
}
