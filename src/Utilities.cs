using System.Net.Http;
using System.Net.Http.Headers;

namespace NationalInstruments.Skyline.CloudConnector
{
    /// <summary>
    /// Utility class.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Gets the header property for the API key when making a cloud request.
        /// </summary>
        public const string ApiKeyHeaderProperty = "X-NI-API-Key";
    }
}
