using System.Net;
using ProxyService.Request;

namespace ProxyService.Authentication
{
    /// <summary>
    /// A strategy interface for the Authenticator implentations.
    /// </summary>
    public interface IAuthenticator
    {
        /// <summary>
        /// Creates an authenticated request for the given url.
        /// </summary>
        /// <param name="request">Contains the HttpWebRequest created from the client.</param>
        /// <param name="url">The url of the protected web application.</param>
        /// <returns>Returns an authenticated HttpWebResponse for the protected web application.</returns>
        WebResponse GetTargetResponse(IRequest request, string url);
    }
}
