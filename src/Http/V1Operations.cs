using System;
using System.Net.Http;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.CloudConnector;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class V1Operations
    {
        /// <summary>
        /// Get the v1 operations with all operations available at version 1.
        /// </summary>
        public V1Operations()
        {
            Operations = new V1OperationsOperations()
            {
                GetSessions = new Operation()
                {
                    Available = true,
                    Version = 1,
                },
                ModifySessions = new Operation()
                {
                    Available = true,
                    Version = 1,
                },
                PreviewTags = new Operation()
                {
                    Available = true,
                    Version = 1,
                },
                GetTags = new Operation()
                {
                    Available = true,
                    Version = 1,
                },
                ModifyTags = new Operation()
                {
                    Available = true,
                    Version = 1,
                },
                GetMessages = new Operation()
                {
                    Available = true,
                    Version = 1,
                },
                ModifyMessages = new Operation()
                {
                    Available = true,
                    Version = 1,
                }
            };
        }

        /// <summary>
        /// The supported operation endpoints.
        /// </summary>
        [JsonProperty("operations")]
        public V1OperationsOperations Operations { get; set; }
    }
}
