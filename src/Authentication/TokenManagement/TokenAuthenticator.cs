using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using ProxyService.Request;

namespace ProxyService.Authentication.TokenManagement
{
    /// <summary>
    /// Authenticator that uses tokens required to perform authentication.
    /// </summary>
    public class TokenAuthenticator : IAuthenticator
    {
        /// <summary>
        /// SESSION_COOKIE_NAME SESSION
        /// </summary>
        public static readonly string SESSION_COOKIE_NAME = "SESSION";

        /// <summary>
        /// SPECTRUM_AUTHENTICATION_COOKIE_NAME spectrum.authentication.token
        /// </summary>
        public static readonly string SPECTRUM_AUTHENTICATION_COOKIE_NAME = "spectrum.authentication.token";

        /// <summary>
        /// Provides an abstraction around all calls made by HttpWebRequests.
        /// </summary>
        private readonly WebRequestFactory _webRequestFactory;

        /// <summary>
        /// Provides access to all the facades over Application Configuration settings.
        /// </summary>
        private readonly Configuration _configuration;

        /// <summary>
        /// This is the authentication token supplied by the authentication service and used on the server.
        /// </summary>
        private SpectrumAuthenticationToken _spectrumAuthenticationToken;

        /// <summary>
        /// Initialises instance of the TokenAuthenticator class.
        /// This design is based on dependency injection, as you can see from below it has a default constructor
        /// which just accepts the DI'd dependencies, but then chans this to that constructor.
        /// </summary>
        /// <param name="appSettings">Dictionary of key/value pairs defined in the hosting Web Server's application configuration file.</param>
        public TokenAuthenticator(NameValueCollection appSettings) : this(appSettings, new WebRequestFactory())
        {

        }
        
        /// <summary>
        /// Initialises an instance of the TokenAuthenticator class.
        /// </summary>
        /// <param name="appSettings">Dictionary of key/value pairs defined in the hosting Web Server's application configuration file.</param>
        /// <param name="webRequestFactory">Provides an abstraction around all calls made by HttpWebRequests.</param>
        public TokenAuthenticator(NameValueCollection appSettings, WebRequestFactory webRequestFactory)
        {
            this._configuration = new Configuration(appSettings);
            this._webRequestFactory = webRequestFactory;
        }

        /// <summary>
        /// Creates an authenticated request for the given url.
        /// </summary>
        /// <param name="request">Contains the HttpWebRequest made by the client for a particular url.</param>
        /// <param name="url">The protected application url.</param>
        /// <returns>an HttpWebResponse object, with the server response.</returns>
        public WebResponse GetTargetResponse(IRequest request, string url)
        {
            // A relative or malformed url throws UriFormatException here, before any request is
            // sent.
            Uri uri = new Uri(url);

            try
            {
                return SendRequestToServer(request, uri);
            }
            catch (WebException webException)
            {
                // Only a 401 leads to a retry, and only once: a failure of the resend isn't caught
                // here and reaches the caller. Any other status, or a failure with no response, is
                // rethrown unchanged.
                HttpWebResponse errorResponse = webException.Response as HttpWebResponse;
                if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Token is expired so request a new token and re-send request.
                    Logger.Warn("Getting new token from authentication server as it has timed out");
                    // The 401 response is closed before the retry so its connection is released.
                    errorResponse.Close();
                    return AcquireNewTokenAndResendRequest(request, uri);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds authentication cookies to the http web response.
        /// </summary>
        /// <param name="httpWebResponse">The HttpWebResponse to add the cookies to.</param>
        /// <param name="host">The host which the cookies will operate under, this is used by the cookie container.</param>
        private void AddCookiesToWebResponse(HttpWebResponse httpWebResponse, string host)
        {
            // The token stays null until AcquireToken has run on this instance. So when the
            // client's own cookies were passed through, nothing is added. The cookies take the
            // client's host, not the target's.
            if (this._spectrumAuthenticationToken != null)
            {
                // Add cookies only when the token has been aquired
                httpWebResponse.Cookies.Add(this.CreateAuthenticationCookies(host));
            }
        }

        /// <summary>
        /// Creates an authenticated web request for the url.
        /// </summary>
        /// <param name="uri">The url of the protected application</param>
        /// <param name="request">The client web request.</param>
        /// <param name="cookieCollection">Cookies required to fascilitate the authenticated app server web request.</param>
        /// <returns>Returns a web request to the protected application.</returns>
        private WebRequest CreateServerRequest(Uri uri, IRequest request, CookieCollection cookieCollection)
        {
            // The server request must be an HttpWebRequest. Otherwise the cast gives null and the
            // next line throws.
            WebRequest serverRequest = request.CreateServerRequest(uri.OriginalString);
            HttpWebRequest httpWebRequest = serverRequest as HttpWebRequest;
            // A new container for each request, so only the cookies passed in are sent.
            httpWebRequest.CookieContainer = new CookieContainer();
            httpWebRequest.CookieContainer.Add(cookieCollection);

            return serverRequest;
        }

        /// <summary>
        /// Creates an authenticated web request for the url using the web request and server request
        /// </summary>
        /// <param name="request">The client request.</param>
        /// <param name="uri">The URL of the protected application</param>
        /// <returns>Returns a web response from the applicaiton server.</returns>
        private WebResponse AcquireNewTokenAndResendRequest(IRequest request, Uri uri)
        {
            // This always fetches a new token, even when the rejected cookies came from the client
            // and not from a token held here.
            AcquireToken();

            WebResponse serverResponse = CreateServerRequest(uri, request, CreateAuthenticationCookies(uri.Host)).GetResponse();
            AddCookiesToWebResponse(serverResponse as HttpWebResponse, request.ClientRequest.Url.Host);

            return serverResponse;
        }

        /// <summary>
        /// Sends the client request to the protected web application.
        /// </summary>
        /// <param name="request">The client request provided.</param>
        /// <param name="uri">The URL of the protected application.</param>
        /// <returns>Returns a web response from the applicaiton server.</returns>
        private WebResponse SendRequestToServer(IRequest request, Uri uri)
        {
            WebResponse serverResponse = CreateServerRequest(uri, request, GetTokenCookiesForServerRequest(request, uri)).GetResponse();
            AddCookiesToWebResponse(serverResponse as HttpWebResponse, request.ClientRequest.Url.Host);

            return serverResponse;
        }

        /// <summary>
        /// Returns the cookies needed for authentication when sending the request to the server.
        /// </summary>
        /// <param name="request">The client request being sent on to the application server.</param>
        /// <param name="uri">The URL of the protected application.</param>
        /// <returns>Returns a set of cookies to use for authentication when sending the client request to the application server.</returns>
        private CookieCollection GetTokenCookiesForServerRequest(IRequest request, Uri uri)
        {
            var cookies = CopyAuthenticationCookiesFromClientRequest(request.ClientRequest, uri.Host);
            // A count of exactly two matching cookies is taken as the full pair and passed through
            // as is. Any other count, including zero or one, gets a new token from the service.
            if (cookies.Count.Equals(2))
            {
                return cookies;
            }
            // If no cookies match the required tokens
            Logger.Information("Calling Authentication server to get new token");
            AcquireToken();
            return this.CreateAuthenticationCookies(uri.Host);
        }

        /// <summary>
        /// Copies the SESSION and spectrum.authentication.token cookies sent on the client request.
        /// </summary>
        /// <param name="clientRequest">A HttpReqestBase object that was sent by the client.</param>
        /// <param name="host">The host that this cookie is to be added to.</param>
        /// <returns>Returns a cookie collection containing the authentication cookies from the request.</returns>
        private CookieCollection CopyAuthenticationCookiesFromClientRequest(HttpRequestBase clientRequest, string host)
        {
            CookieCollection cookies = new CookieCollection();

            string[] cookieKeys = clientRequest.Cookies.AllKeys;
            for (int i = 0; i < cookieKeys.Length; i++)
            {
                HttpCookie cookie = clientRequest.Cookies[cookieKeys[i]];
                // Names are compared case-sensitively. Each copy keeps the client's value and path
                // but takes the target host, so the container sends it to the target.
                if (cookie.Name.Equals(SESSION_COOKIE_NAME) || cookie.Name.Equals(SPECTRUM_AUTHENTICATION_COOKIE_NAME))
                {
                    cookies.Add(new Cookie(cookie.Name, cookie.Value, cookie.Path, host));
                }
            }
            return cookies;
        }


        /// <summary>
        /// Creates the cookies to be used when sending a request to the protected web application.
        /// </summary>
        /// <param name="host">The host that the cookies are created for.</param>
        /// <returns>Returns the authentication cookies to use when making a request to the protected web application.</returns>
        private CookieCollection CreateAuthenticationCookies(string host)
        {
            // The root path sends the cookies with every request to the host. A token must already
            // be held; with none, the property reads below throw NullReferenceException.
            string path = "/";

            return new CookieCollection()
                {
                    new Cookie (SESSION_COOKIE_NAME, _spectrumAuthenticationToken.Session, path, host),
                    new Cookie (SPECTRUM_AUTHENTICATION_COOKIE_NAME, _spectrumAuthenticationToken.AccessToken, path, host)
                };
        }

        /// <summary>
        /// Given the proxies credentials from the application configuration file it acquires a new token.
        /// </summary>
        private void AcquireToken()
        {
            string serverURL;
            string serverURI = "security/rest/token/access/session/0";

            if (_configuration.TokenServerURL.EndsWith("/"))
            {
                serverURL = _configuration.TokenServerURL + serverURI;
            }
            else
            {
                serverURL = _configuration.TokenServerURL + "/" + serverURI;
            }

            WebResponse response = null;
            WebRequest tokenRequest = _webRequestFactory.CreateWebRequest(serverURL);
            tokenRequest.Method = "GET";
            tokenRequest.PreAuthenticate = true;
            tokenRequest.Headers.Add(HttpRequestHeader.Authorization,
                string.Format("Basic {0}", EncodeCredentials()));

            try
            {
                response = tokenRequest.GetResponse();
                // If the request or deserialisation throws, the token held before is kept.
                _spectrumAuthenticationToken = SpectrumAuthenticationToken.DeserialiseSpectrumAuthenticationToken(response.GetResponseStream());
            }
            catch (WebException wexception)
            {
                throw wexception;
            }
            finally
            {
                // Closed in finally so the connection is released even when deserialisation
                // throws.
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Using the proxies credentials from the application configuration file it encodes them into an http web request header authentication parameter value.
        /// </summary>
        /// <returns>Returns the encoded credentials as an http web request header authentication parameter value.</returns>
        private string EncodeCredentials()
        {
            // Basic scheme: "user:password" as UTF-8 bytes, then Base64. For example, "a:b"
            // becomes "YTpi". A colon in the username would move the split point on the server.
            string credentials = _configuration.Username + ":" + _configuration.Password;

            return Convert.ToBase64String(
                new UTF8Encoding().GetBytes(credentials));
        }
    }
}
