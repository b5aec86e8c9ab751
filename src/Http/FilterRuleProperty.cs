using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Defines FilterRuleProperty
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public enum FilterRuleProperty
    {
        /// <summary>
        /// Enum Path for value: PATH
        /// </summary>
        [EnumMember(Value = "PATH")]
        Path = 0,
    }
}
