using System;
using System.Collections.Specialized;
using System.Net;
using System.Web;
using ProxyService.Request;

namespace ProxyService.Authentication.OAuth
{
    /// <summary>
    /// Adds an OAuth token to proxied requests. The constructor also serves the login and logout
    /// paths and ends the response for them.
    /// </summary>
    public class OAuthAuthenticator : IAuthenticator
    {

        private Configuration OAuthConfiguration { get; set; }
        private AccessTokenManager manager ;
        private static readonly string LOCATION = "Location";

        /// <summary>
        /// Static, so one token is shared by every instance and request in the application domain.
        /// Logout and a failed refresh clear it for all of them.
        /// </summary>
        private static AccessToken _token;
        /// <summary>
        /// Reading this fetches a password-grant token on first use or after the token was cleared.
        /// A failed fetch propagates to the caller.
        /// </summary>
        private AccessToken ApplicationScopedTokenCache
        {
            get
            {
                if (_token == null)
                {
                    _token = manager.getAccessToken();
                }
                return _token;
            }
            set { _token = value; }
        }


        /// <summary>
        /// Initialize the configuration..when the appplication is first run..
        /// </summary>
        public OAuthAuthenticator(NameValueCollection AppSettings, HttpRequestBase mockedClientRequest, HttpResponseBase mockedClientResponse, AccessTokenManager mockedManager)
        {
            // Configuration is built before AcquireToken, which reads its paths. The supplied
            // manager takes the place of one built from configuration.
            OAuthConfiguration = new Configuration(AppSettings);
            manager = mockedManager;
            AcquireToken(mockedClientRequest, mockedClientResponse);
        }

        public OAuthAuthenticator(NameValueCollection AppSettings, HttpRequestBase clientRequest, HttpResponseBase clientResponse)
        {
            OAuthConfiguration = new Configuration(AppSettings);
            manager = new AccessTokenManager(OAuthConfiguration);
            AcquireToken(clientRequest, clientResponse);
        }

        public WebResponse GetTargetResponse(ProxyService.Request.IRequest request, string url)
        {
            WebRequest serverRequest = null;
            try
            {
                serverRequest = request.CreateServerRequest(url);
                Authenticate(serverRequest);
                return serverRequest.GetResponse();
            }
            catch (WebException exception)
            {
                //if the token is expired then Try to refresh the token and try the same request once again!
                if (exception.Response != null && ((HttpWebResponse)exception.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The 401 response is closed to release its connection before the retry.
                    exception.Response.Close();
                    serverRequest = request.CreateServerRequest(url);
                    RefreshAuthenticationToken();
                    Authenticate(serverRequest);
                    return serverRequest.GetResponse();
                }
                throw exception;
            }
        }

        /// <summary>
        /// This handles basic Login and Logout operation... 
        /// </summary>
        /// <param name="clientRequest"></param>
        /// <param name="clientResponse"></param>
        private void AcquireToken(HttpRequestBase clientRequest, HttpResponseBase clientResponse)
        {
            // Login and logout are matched against PathInfo ignoring case. Both end the response,
            // so no proxying follows for those paths.
            if (String.Compare(OAuthConfiguration.LoginPath, clientRequest.PathInfo, true) == 0)
            {
                Login(clientRequest, clientResponse);
                clientResponse.End();
                return;
            }
            else if (String.Compare(OAuthConfiguration.LogoutPath, clientRequest.PathInfo, true) == 0)
            {
                Logout(clientResponse);
                clientResponse.End();
                return;
            }
            //Initialize the cached token... thus a simple call to ApplicationScopedTokenCache will initialize the token..
            var cached = ApplicationScopedTokenCache;
        }

        /// <summary>
        /// Clearing _token makes the next proxied request fetch a new password-grant token.
        /// </summary>
        private void Logout(HttpResponseBase Response)
        {
            //Delete the cached token..
            _token = null;
            //if there is a special URL to accompany the logout then perform a redirect...
            if (OAuthConfiguration.LogoutSuccessURL != null)
            {
                Response.AddHeader(LOCATION, OAuthConfiguration.LogoutSuccessURL);
                Response.StatusCode = (int)HttpStatusCode.Redirect;
            }
            //else perform a simple success mark 200
            else
            {
                Response.StatusCode = (int)HttpStatusCode.OK;
                Response.Write("success");
            }
            return;
        }


        /// <summary>
        /// No code and no error starts the flow with a redirect to the authorization server. An
        /// error goes to login_failure_url or gets a 401. A code is exchanged for a token that
        /// replaces the shared one.
        /// </summary>
        private void Login(HttpRequestBase Request, HttpResponseBase Response)
        {
            //OAuth service will return the following
            //For a success authorization attempt
            // code=abcd1234 where abcd1234 is the code required for fetching the access token..pass that in certain fashion along with client_id and client_secrets to issue a token request...
            //For a failed authorization attempt 
            // error=invalid_request.....
            var code = Request.Params["code"];
            // Request.Params merges the query string, form, cookies and server variables, so
            // either value may come from any of them.
            var error = Request.Params["error"];

            //if neither of them is passed back then this is the first attempt to login (| security attempts )
            if (code == null && error == null)
            {
                //build a link to the authorization server.... and do a redirect..
                var url = manager.getAuthRedirectURL(); 
                Response.AddHeader(LOCATION, url);
                Response.StatusCode = (int)HttpStatusCode.Redirect;
                return;
            }
            //For Some Error Pass it to the login failed URL
            else if (code == null && error != null)
            {
                // The error is URL-encoded when put in the redirect and HTML-encoded when written
                // to the body.
                if (OAuthConfiguration.LoginFailureURL != null)
                {
                    var failureURL = OAuthConfiguration.LoginFailureURL + "?error=" + HttpUtility.UrlEncode(error);
                    Response.AddHeader(LOCATION, failureURL);
                    Response.StatusCode = (int)HttpStatusCode.Redirect;
                    return;
                }
                else
                {
                    Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    Response.Write(HttpUtility.HtmlEncode(error));
                    return;
                }

            }
            else
            {
                //Make a server side call to fetch access token that will be used in future requests...
                ApplicationScopedTokenCache = manager.getAccessToken(code);
            }
            //Login Success URL..
            if (OAuthConfiguration.LoginSuccessURL != null)
            {
                // Reached only after a successful code exchange; a failed exchange throws before
                // any redirect or status is set.
                Response.AddHeader(LOCATION, OAuthConfiguration.LoginSuccessURL);
                Response.StatusCode = (int)HttpStatusCode.Redirect;
            }
            else
            {
                Response.StatusCode = (int)HttpStatusCode.OK;
                Response.Write("success");
            }
            return;
        }
        /// <summary>
        /// Adds a specific authentication header... depending on OAuth implementation 
        /// </summary>
        /// <param name="request"></param>
        private void Authenticate(WebRequest request)
        {
            try
            {
                // Uses the "OAuth2" scheme when the server sent no token_type. Any failure,
                // including a null token, is rethrown wrapped with the original as inner
                // exception.
                var token = ApplicationScopedTokenCache;
                request.Headers.Add(
                    "Authorization",
                    string.Format("{0} {1}", string.IsNullOrEmpty(token.TokenType) ? "OAuth2" : token.TokenType, token.Token));
            }
            catch (Exception e)
            {
                throw new Exception("An error occurred in PROXY While authenticating", e);
            }
        }

        /// <summary>
        /// Refresher runs when 401 is issued by target url when proxy response request with a Auth header
        /// which is anonymous or expired..
        /// </summary>
        private void RefreshAuthenticationToken()
        {
            try
            {
                // The refresh uses the cached token, and reading the cache fetches one first if
                // none is held. On failure the cache is cleared, so the next request starts with a
                // password grant.
                var token = manager.getAccessToken(ApplicationScopedTokenCache); //The refreh token is set to null if the token is "Password" type instead of a authorization type...
                ApplicationScopedTokenCache = token;
            }
            catch (Exception e)
            {
                ApplicationScopedTokenCache = null;
                throw new Exception("An error occurred in PROXY While authenticating", e);
            }
        }
    }
}
