using Newtonsoft.Json;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Provides a name to update for a cloud session.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class UpdateCloudSession
    {
        /// <summary>
        /// Identifier of the cloud session to update.
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        /// <summary>
        /// New name for the cloud session.
        /// </summary>
        [JsonProperty("newName", Required = Required.Always)]
        public string NewName { get; set; }
    }
}
