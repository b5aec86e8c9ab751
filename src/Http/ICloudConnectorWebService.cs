using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using System.Net;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    /// <summary>
    /// Represents the web service that is called remotely for this web service.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public interface ICloudConnectorWebService
    {
        /// <summary>
        /// Update the tags published to Cloud.
        /// </summary>
        /// <param name="id">The unique id of the session.</param>
        /// <param name="request">A request to perform remote web service calls.</param>
        /// <param name="tagExportInfo"></param>
        [HttpResponseData(HttpStatusCode.NoContent)]
        [HttpAuth]
        void ChangePublishedTags(IHttpRequest request, [HttpRequestData] TagExportInfo tagExportInfo, string id);

        /// <summary>
        /// Create cloud session
        /// </summary>
        /// <param name="request">A request to perform remote web service calls.</param>
        /// <param name="session"></param>
        [HttpResponseData(HttpStatusCode.Created)]
        [HttpAuth]
        CloudSession CreateCloudSession(IHttpRequest request, [HttpRequestData] NewCloudSession session);

        /// <summary>
        /// Publish topics to cloud.
        /// </summary>
        /// <param name="id">The unique id of the session.</param>
        /// <param name="request">A request to perform remote web service calls.</param>
        /// <param name="topics"></param>
        [HttpResponseData(HttpStatusCode.NoContent)]
        [HttpAuth]
        void CreatePublishedTopics(IHttpRequest request, [HttpRequestData] TopicsExportInfo topics, string id);

        /// <summary>
        /// Delete cloud session
        /// </summary>
        /// <param name="request">A request to perform remote web service calls.</param>
        /// <param name="sessionIds"></param>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        PartialSuccess DeleteCloudSessions(IHttpRequest request, [HttpRequestData] List<string> sessionIds);

        /// <summary>
        /// Get all cloud sessions
        /// </summary>
        /// <param name="request">A request to perform remote web service calls.</param>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        List<CloudSession> GetCloudSessions(IHttpRequest request);

        /// <summary>
        /// Get all published tags using session id.
        /// </summary>
        /// <param name="id">The unique id of the session.</param>
        /// <param name="request">A request to perform remote web service calls.</param>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        TagsResponse GetPublishedTags(IHttpRequest request, string id);

        /// <summary>
        /// Get all published topics using session id.
        /// </summary>
        /// <param name="id">The unique id of the session.</param>
        /// <param name="request">A request to perform remote web service calls.</param>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        TopicsResponse GetPublishedTopics(IHttpRequest request, string id);

        /// <summary>
        /// Returns the supported versions of this endpoint
        /// </summary>
        /// <param name="request">A request to perform remote web service calls.</param>
        [HttpResponseData(HttpStatusCode.OK)]
        RootEndpointResponse GetVersionInfo(IHttpRequest request);

        /// <summary>
        /// Preview the tags to be published to cloud.
        /// </summary>
        /// <param name="id">The unique id of the session.</param>
        /// <param name="request">A request to perform remote web service calls.</param>
        /// <param name="filters"></param>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        List<string> PreviewPublishedTags(IHttpRequest request, [HttpRequestData] TagsFilter filters, string id);

        /// <summary>
        /// Operations to describe the CloudConnector service
        /// </summary>
        /// <param name="version">A constrained version 1 open API specification</param>
        /// <param name="request">A request to perform remote web service calls.</param>
        [HttpResponseData(HttpStatusCode.OK)]
        V1Operations RootEndpointWithVersion(IHttpRequest request, string version);

        /// <summary>
        /// Update cloud session. 
        /// </summary>
        /// <param name="request">A request to perform remote web service calls.</param>
        /// <param name="updateSessionsData"></param>
        [HttpResponseData(HttpStatusCode.OK)]
        [HttpAuth]
        PartialSuccess UpdateCloudSessions(IHttpRequest request, [HttpRequestData] List<UpdateCloudSession> updateSessionsData);
    }
}
