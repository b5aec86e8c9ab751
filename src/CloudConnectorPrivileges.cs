namespace NationalInstruments.Skyline.CloudConnector
{
    /// <summary>
    /// Provides privileges for Cloud Connector.
    /// </summary>
    /// <remarks>
    /// This class will be manually updated until we have a mechanism to automatically generate the privileges.
    /// </remarks>
    public static class CloudConnectorPrivileges
    {
        /// <summary>Privilege to read cloud connector session.</summary>
        public const string ReadSession = "cloudconnector:ReadSession";

        /// <summary>Privilege to create cloud connector session.</summary>
        public const string CreateSession = "cloudconnector:CreateSession";

        /// <summary>Privilege to update cloud connector session.</summary>
        public const string UpdateSession = "cloudconnector:UpdateSession";

        /// <summary>Privilege to delete cloud connector session.</summary>
        public const string DeleteSession = "cloudconnector:DeleteSession";
    }
}
