/*
 * Page entry point for every proxy call. It picks an authenticator from the auth.type setting and
 * an IRequest from the HTTP method, then hands both to ProcessRequest with the trusted.base.url
 * setting.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using ProxyService.Authentication;
using ProxyService.Authentication.Basic;
using ProxyService.Authentication.OAuth;
using ProxyService.Authentication.Open;
using ProxyService.Authentication.TokenManagement;
using ProxyService.Request;

namespace ProxyService
{
    public class _Default : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            HttpRequestWrapper httpRequest = new HttpRequestWrapper(Request);
            HttpResponseWrapper httpResponse = new HttpResponseWrapper(Response);

            // Define the authenticator based in the application setting "auth.type"
            IAuthenticator authenticator = null;

            // auth.type is compared case-insensitively. "basic", "oauth2" and "token" select an
            // authenticator, and any other value adds no credentials. A missing setting makes Get
            // return null, so ToLower throws.
            if (ConfigurationManager.AppSettings.Get("auth.type").ToLower().Equals("basic"))
            {
                authenticator = new BasicAuthenticator(ConfigurationManager.AppSettings);
            } else if (ConfigurationManager.AppSettings.Get("auth.type").ToLower().Equals("oauth2"))
            {
                // Constructing OAuthAuthenticator already handles the login and logout paths and
                // ends the response for them, so nothing after this line runs on those paths.
                authenticator = new OAuthAuthenticator(ConfigurationManager.AppSettings, httpRequest, httpResponse);
            }
            else if (ConfigurationManager.AppSettings.Get("auth.type").ToLower().Equals("token"))
            {
                authenticator = new TokenAuthenticator(ConfigurationManager.AppSettings);

            }
            else
            {
                authenticator = new OpenAuthentication();
            }

            IRequest request = null;
            string trustedBaseUrl = ConfigurationManager.AppSettings.Get("trusted.base.url");

            WebRequestFactory webRequestFactory = new WebRequestFactory();
            //switch Post, Get etc...
            if (Request.HttpMethod.ToUpper().Equals("POST"))
            {
                request = new PostRequest(httpRequest, httpResponse, webRequestFactory);
            }
            else if (Request.HttpMethod.ToUpper().Equals("GET"))
            {
                request = new GetRequest(httpRequest, httpResponse, webRequestFactory);
            }

            ProcessRequest proxy = new ProcessRequest(httpRequest, httpResponse, request, authenticator, trustedBaseUrl);

            // Only GET and POST set request, so for any other method nothing is sent to the
            // target.
            if (request != null)
            {
                proxy.Process();
            }
        }
    }
}
