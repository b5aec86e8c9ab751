using Newtonsoft.Json;


namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Represents the new cloud session.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class NewCloudSession
    {
        /// <summary>
        /// Name of the cloud session.
        /// </summary>
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        /// <summary>
        /// API key to query SystemLink cloud.
        /// </summary>
        [JsonProperty("apiKey", Required = Required.Always)]
        public string ApiKey { get; set; }
    }
}
