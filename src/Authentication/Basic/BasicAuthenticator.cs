/*
 * Forwards a proxied request with an HTTP Basic Authorization header. The header is built from the
 * anonymous username and password settings, which are read once in the constructor and reused for
 * every request.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace ProxyService.Authentication.Basic
{
    public class BasicAuthenticator : IAuthenticator
    {
        private string _username;
        private string _password;

        public BasicAuthenticator(NameValueCollection Settings)
        {
            this._username = Settings.Get("anonymous_username");
            this._password = Settings.Get("anonymous_password");
        }

        public WebResponse GetTargetResponse(ProxyService.Request.IRequest request, string url)
        {
            var serverRequest = request.CreateServerRequest(url);
            Authenticate(serverRequest);
            return serverRequest.GetResponse();
        }

        private void Authenticate(WebRequest request)
        {
            request.Headers.Add("Authorization", "Basic " + this.EncodeCredentials());
        }

        private string EncodeCredentials()
        {
            string combinedStringCredential = _username + ":" + _password;
            // The username and password are joined by a colon, UTF-8 encoded and Base64'd; e.g.
            // "u" and "p" become "u:p" before encoding. A missing setting is null and concatenates
            // as an empty string.
            return Convert.ToBase64String(new UTF8Encoding().GetBytes(combinedStringCredential));
        }
    }
}
