using NationalInstruments.Skyline.MessageBus;
using System.Net;

namespace NationalInstruments.Skyline.CloudConnector.Errors
{
    /// <summary>
    /// Provides application error codes for the application.
    /// </summary>
    /// <remarks>
    /// Error code range: -254200 to -254299.
    /// </remarks>
    public static class CloudConnectorErrorCodes
    {
        /// <summary>
        /// Internal error occured while performing the following operation. '{0}'.
        /// </summary>
        public static readonly ErrorCode InternalError = ErrorCode.Register("CloudConnector", nameof(InternalError), "Internal error occured while performing the following operation. '{0}'", HttpStatusCode.InternalServerError, -254200);

        /// <summary>
        /// One or more errors occurred. See the contained list for details of each error.
        /// </summary>
        public static readonly ErrorCode OneOrMoreErrorsOccurred = ErrorCode.Register("CloudConnector", nameof(OneOrMoreErrorsOccurred), "One or more errors occurred. See the contained list for details of each error.", HttpStatusCode.InternalServerError, -254201);

        /// <summary>
        /// Invalid cloudconnector service configuration.
        /// </summary>
        public static readonly ErrorCode InvalidConfiguration = ErrorCode.Register("CloudConnector", nameof(InvalidConfiguration), "Invalid cloudconnector service configuration.", HttpStatusCode.InternalServerError, -254202);

        /// <summary>
        /// Database error.
        /// </summary>
        public static readonly ErrorCode DatabaseError = ErrorCode.Register("CloudConnector", nameof(DatabaseError), "Database error.", HttpStatusCode.InternalServerError, -254203);

        /// <summary>
        /// Operation canceled.
        /// </summary>
        public static readonly ErrorCode OperationCanceled = ErrorCode.Register("CloudConnector", nameof(OperationCanceled), "Operation canceled.", HttpStatusCode.InternalServerError, -254204);

        /// <summary>
        /// The message topic was invalid.
        /// </summary>
        public static readonly ErrorCode InvalidMessageTopic = ErrorCode.Register("CloudConnector", nameof(InvalidMessageTopic), "One or more message topics were not valid: {0}.", HttpStatusCode.BadRequest, -254205);

        /// <summary>
        /// The API key was invalid.
        /// </summary>
        public static readonly ErrorCode InvalidApiKey = ErrorCode.Register("CloudConnector", nameof(InvalidApiKey), "The specified API Key is not valid.", HttpStatusCode.BadRequest, -254206);

        /// <summary>
        /// The cloud connector session is not found.
        /// </summary>
        public static readonly ErrorCode SessionNotFound = ErrorCode.Register("CloudConnector", nameof(SessionNotFound), "The specified cloud connector session with id '{0}' is not found.", HttpStatusCode.NotFound, -254207);
    }
}
