/*
 * Builds the outgoing request as a bodiless GET to the target url through the shared
 * WebRequestFactory; the client's headers and body are not copied.
 */
using System.Net;
using System.Web;

namespace ProxyService.Request
{
    /// <summary>
    /// Handles the GET request...
    /// </summary>
    public class GetRequest : IRequest
    {
        public GetRequest(HttpRequestBase clientRequest, HttpResponseBase clientResponse, WebRequestFactory webRequestFactory) 
            : base(clientRequest, clientResponse, webRequestFactory) { }

        public override WebRequest CreateServerRequest(string url)
        {
            var serverRequest = WebRequestFactory.CreateWebRequest(url);
            serverRequest.Method = "GET";
            return serverRequest;
        }
    }
}
