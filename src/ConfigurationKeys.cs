namespace NationalInstruments.Skyline.CloudConnector
{
    /// <summary>
    /// Keys of the CloudConnector configuration section.
    /// </summary>
    public static class ConfigurationKeys
    {
        /// <summary>The allow-listed API key that the service exchanges for session keys.</summary>
        public const string WhitelistedApiKey = "WhitelistedApiKey";

        /// <summary>How many user messages each topic publisher holds before it drops them.</summary>
        public const string TopicPublisherBufferSize = "TopicPublisherBufferSize";

        /// <summary>Base address of the cloud's tag API.</summary>
        public const string TagApiBaseAddress = "TagApiBaseAddress";

        /// <summary>Base address of the cloud's message API.</summary>
        public const string MessageApiBaseAddress = "MessageApiBaseAddress";
    }
}
