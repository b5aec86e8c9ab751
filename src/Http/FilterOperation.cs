using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Defines FilterOperation
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public enum FilterOperation
    {
        /// <summary>
        /// Enum Or for value: OR
        /// </summary>
        [EnumMember(Value = "OR")]
        Or = 0,
    }
}
