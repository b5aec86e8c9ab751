using System.Net.Http;
using NationalInstruments.Skyline.CloudConnector.Http;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.CloudConnector.Model
{
    /// <summary>
    /// Represents a Cloud Session.
    /// </summary>
    public class CloudSessionModel
    {
        /// <summary>
        /// Identifier of the cloud session.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Name of the cloud session.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// API key to query SystemLink cloud.
        /// </summary>
        [JsonProperty("apikey")]
        public string ApiKey { get; set; }
    }
}
