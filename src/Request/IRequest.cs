using System.Net;
using System.Web;

namespace ProxyService.Request
{
    /// <summary>
    /// Abstract base holding the client request, the client response and the factory; each subclass
    /// builds the outgoing request for one HTTP method. OAuth may call CreateServerRequest twice
    /// for one client request.
    /// </summary>
    public abstract class IRequest
    {
        public HttpRequestBase ClientRequest { get; private set; }
        public HttpResponseBase ClientResponse { get; private set; }
        public WebRequestFactory WebRequestFactory { get; private set; }

        public IRequest(HttpRequestBase clientRequest, HttpResponseBase clientResponse, WebRequestFactory webRequestFactory)
        {
            WebRequestFactory = webRequestFactory;
            ClientRequest = clientRequest;
            ClientResponse = clientResponse;
        }

        /// <summary>
        /// This method creates the actual server request based on the client incoming request...
        /// </summary>
        /// <param name="serverRequestUrl"></param>
        /// <returns></returns>
        public abstract WebRequest CreateServerRequest(string serverRequestUrl);
    }
}
