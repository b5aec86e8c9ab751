namespace NationalInstruments.Skyline.CloudConnector
{
    /// <summary>
    /// Constants that are used throughout the application.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The X-NI-API-Key Header Property
        /// </summary>
        public const string ApiKeyHeaderProperty = "X-NI-API-Key";
    }
}
