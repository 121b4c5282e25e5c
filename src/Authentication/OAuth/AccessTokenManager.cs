/*
 * Obtains OAuth access tokens from the token_url endpoint using three grants: password with the
 * anonymous account, authorization code, and refresh token. Each getAccessToken overload only
 * builds a form body and passes it to FetchAuthorizationToken. That method POSTs the body through
 * the WebRequestFactory, requires status 200 and deserializes the JSON through TokenJSConverter.
 * Settings are read from Configuration on every call rather than cached here.
 */
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace ProxyService.Authentication.OAuth
{
    /// <summary>
    /// Handles the OAuth authentication flow.
    /// </summary>
    public class AccessTokenManager
    {
        private Configuration _config;
        /// <summary>
        /// Injected so tests can supply a subclass; its CreateWebRequest and TestForValidResponse
        /// methods are virtual.
        /// </summary>
        private WebRequestFactory requestFactory;
        
        private static readonly string GRANT_TYPE = "grant_type";
        private static readonly string GRANT_TYPE_PASSWORD = "password";
        private static readonly string CLIENT_ID = "client_id";
        private static readonly string CLIENT_SECRET = "client_secret";
        private static readonly string USERNAME = "username";
        private static readonly string PASSWORD = "password";
        private static readonly string REFRESH_TOKEN = "refresh_token";
        /// <summary>
        /// The refresh grant type and the refresh parameter name share the same string value.
        /// </summary>
        private static readonly string GRANT_TYPE_REFRESH = REFRESH_TOKEN;
        private static readonly string GRANT_TYPE_AUTH_CODE = "authorization_code";
        private static readonly string CODE = "code";
        private static readonly string REDIRECT_URL = "redirect_url";
        private static readonly string RESPONSE_TYPE = "response_type";
        private static readonly string STATE = "state";


        private string CLIENT_USERNAME { get { return _config.ClientUsername; } }
        private string CLIENT_PASSWORD { get { return _config.ClientPassword;} }
        private string AUTH_SERVERURL { get { return _config.AuthorizationServerURL;} }

        public string LoginPath { get { return _config.LoginPath;} }
        public string LogoutPath { get { return _config.LogoutPath;} }
        public string LoginSuccessURL { get { return _config.LoginSuccessURL; } }
        public string LoginFailureURL { get { return _config.LoginFailureURL; } }
        public string LogoutSuccessURL { get { return _config.LogoutSuccessURL; } }

        /// <summary>
        /// AccessToken has no parameterless constructor, so the converter must be registered before
        /// any Deserialize call; both constructors do this.
        /// </summary>
        readonly JavaScriptSerializer js = new JavaScriptSerializer();

        public AccessTokenManager(Configuration config,  WebRequestFactory factory)
        {
            _config = config;
            var tokenConverter = new TokenJSConverter();
            js.RegisterConverters(new[] { tokenConverter });
            requestFactory = factory;
        }

        /// <summary>
        /// Convenience constructor that creates its own default WebRequestFactory.
        /// </summary>
        public AccessTokenManager(Configuration config)
        {
            _config = config;
            var tokenConverter = new TokenJSConverter();
            js.RegisterConverters(new[] { tokenConverter });
            requestFactory = new WebRequestFactory();
        }

        /// <summary>
        /// Fetches a new access token.
        /// </summary>
        /// <returns></returns>
        public AccessToken getAccessToken()
        {
            var sb = new StringBuilder();
            // Password grant: client_username and client_password act as client id and secret, and
            // the anonymous account is the resource owner. Every value is URL-encoded so
            // characters such as & or = cannot split the form body.
            sb.AppendFormat("{0}={1}&{2}={3}&{4}={5}&{6}={7}&{8}={9}",
                 GRANT_TYPE, GRANT_TYPE_PASSWORD, CLIENT_ID, HttpUtility.UrlEncode(_config.ClientUsername), CLIENT_SECRET, HttpUtility.UrlEncode(_config.ClientPassword),
                 USERNAME, HttpUtility.UrlEncode(_config.PublicUsername), PASSWORD, HttpUtility.UrlEncode(_config.PublicPassword));

            return FetchAuthorizationToken(sb);
        }

        /// <summary>
        /// Fetches a new access token.
        /// </summary>
        /// <returns></returns>
        public AccessToken getAccessToken(string code)
        {
            var sb = new StringBuilder();
            // Authorization-code grant: sends the code returned to the login path together with
            // the authorization_url_redirect setting. That setting is optional, and a null value
            // ends up as an empty parameter in the body.
            sb.AppendFormat("{0}={1}&{2}={3}&{4}={5}&{6}={7}&{8}={9}",
                 GRANT_TYPE, GRANT_TYPE_AUTH_CODE, CODE, HttpUtility.UrlEncode(code), REDIRECT_URL, HttpUtility.UrlEncode(_config.AuthorizationRedirectURL),
                 CLIENT_ID, HttpUtility.UrlEncode(CLIENT_USERNAME), CLIENT_SECRET, HttpUtility.UrlEncode(CLIENT_PASSWORD));

            return FetchAuthorizationToken(sb);
        }

        /// <summary>
        /// Updates an Access Token Fetches a new access token.
        /// </summary>
        /// <returns></returns>
        public AccessToken getAccessToken(AccessToken refreshtoken)
        {
            var sb = new StringBuilder();
            // Refresh grant: only the refresh token of the given token is used. A token without a
            // refresh_token formats as an empty parameter.
            sb.AppendFormat("{0}={1}&{2}={3}&{4}={5}&{6}={7}",
                 GRANT_TYPE, GRANT_TYPE_REFRESH, CLIENT_ID, HttpUtility.UrlEncode(CLIENT_USERNAME), CLIENT_SECRET, HttpUtility.UrlEncode(CLIENT_PASSWORD),
                 REFRESH_TOKEN, HttpUtility.UrlEncode(refreshtoken.RefreshToken));

            return FetchAuthorizationToken(sb);
        }

        public string getAuthRedirectURL()
        {
            // When the optional authorization_url_redirect setting is present, it is returned
            // unchanged. Otherwise a code-flow URL is built on authorization_url, e.g.
            // "<authorization_url>?response_type=code&client_id=<encoded id>&state=auth".
            var authURL = _config.AuthorizationRedirectURL;
            //Response parameter
            if (authURL == null)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("{0}={1}&{2}={3}&{4}={5}",
                    RESPONSE_TYPE, CODE, CLIENT_ID, HttpUtility.UrlEncode(CLIENT_USERNAME), STATE, "auth");
                authURL = AUTH_SERVERURL + "?" + sb.ToString();
            }
            return authURL;
        }

        static void InstallCertificate(string cerFileName)
        {
            X509Certificate2 cert = new X509Certificate2(cerFileName);
            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
        }

        /// <summary>
        /// Fetches the Token used for authentication in future requests...
        /// </summary>
        /// <returns></returns>
        private AccessToken FetchAuthorizationToken(StringBuilder sb)
        {
            var request = requestFactory.CreateWebRequest(_config.TokenServerURL);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            var data = new UTF8Encoding();
            byte[] bytes = data.GetBytes(sb.ToString());
            // ContentLength is the byte count after UTF-8 encoding, not the string length, so
            // non-ASCII characters are counted correctly.
            request.ContentLength = bytes.Length;

            // The request stream is written and closed before GetResponse sends the request.
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            using (var resp = request.GetResponse())
            {
                // Any status other than 200 throws a WebException before the body is read.
                // HttpWebRequest's GetResponse already throws for 4xx and 5xx, so this adds a
                // check on other codes.
                requestFactory.TestForValidResponse(resp);
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    string jsonText = reader.ReadToEnd();
                    // The JSON is mapped by TokenJSConverter; a body without access_token yields
                    // null rather than an exception.
                    return js.Deserialize<AccessToken>(jsonText);
                }
            }
        }
    }
}
