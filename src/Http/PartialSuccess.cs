using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Represents an error when more than one operation is performed.
    /// Describes partial sucess and errors
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class PartialSuccess
    {
        /// <summary>
        /// List of failed queries.
        /// </summary>
        [JsonProperty("failed")]
        public List<string> Failed { get; set; }

        /// <summary>
        /// Error which had occured.
        /// </summary>
        [JsonProperty("error")]
        public HttpError Error { get; set; }
    }
}
