/*
 * Forwards the proxied request to the target without adding any credentials and returns the
 * target's response as it is.
 */
using System.Net;

namespace ProxyService.Authentication.Open
{
    public class OpenAuthentication : IAuthenticator
    {
        public WebResponse GetTargetResponse(ProxyService.Request.IRequest request, string url)
        {
            return request.CreateServerRequest(url).GetResponse();
        }
    }
}
