// Stand-in for the outside servers the proxy talks to: the protected web application behind
// trusted.base.url, the OAuth2 authorization and token server, and the session-token service.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Stubs.Upstream
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 that issues and checks OAuth2 tokens, session tokens and Basic credentials.
    /// </summary>
    public class UpstreamServer
    {
        public int Port { get; set; } = 8081;
        public string ClientId { get; set; } = "proxy-client";
        public string ClientSecret { get; set; } = "proxy-client-secret";
        public string Username { get; set; } = "anonymous";
        public string Password { get; set; } = "anonymous-secret";
        public string RedirectUri { get; set; } = "http://127.0.0.1:8080/Default.aspx/login";
        public TimeSpan Lifetime { get; set; } = TimeSpan.FromHours(1);

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + this.Port + "/"; }
        }

        private readonly object _lock = new object();
        private readonly HashSet<string> _codes = new HashSet<string>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _sessions = new Dictionary<string, DateTime>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private HttpListener _listener;
        private int _served;

        public void Start()
        {
            this._listener = new HttpListener();
            this._listener.Prefixes.Add(this.BaseUrl);
            this._listener.Start();
            new Thread(this.Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this._listener.Close();
        }

        private void Listen()
        {
            while (this._listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this._listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => this.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            try
            {
                string path = request.Url.AbsolutePath;
                if (path == "/oauth/authorize")
                {
                    this.Authorize(request.QueryString, response);
                }
                else if (path == "/oauth/token" && request.HttpMethod == "POST")
                {
                    this.IssueToken(HttpUtility.ParseQueryString(body), response);
                }
                else if (path == "/security/rest/token/access/session/0")
                {
                    this.IssueSession(request, response);
                }
                else
                {
                    this.Application(request, body, response);
                }
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Unlike an OAuth 2.0 authorization server, which signs in the resource owner and asks for
        /// consent before redirecting, this stub issues a code at once. It also ignores any
        /// redirect_uri in the query and always redirects to its own RedirectUri.
        /// </summary>
        private void Authorize(NameValueCollection query, HttpListenerResponse response)
        {
            if (query["response_type"] != "code" || query["client_id"] != this.ClientId)
            {
                this.SendError(response, "invalid_client", "Unknown client or response type");
                return;
            }
            string code = NewValue();
            lock (this._lock)
            {
                this._codes.Add(code);
            }
            response.StatusCode = 302;
            response.RedirectLocation = this.RedirectUri + "?code=" + code + "&state=" + HttpUtility.UrlEncode(query["state"]);
        }

        private void IssueToken(NameValueCollection form, HttpListenerResponse response)
        {
            if (form["client_id"] != this.ClientId || form["client_secret"] != this.ClientSecret)
            {
                this.SendError(response, "invalid_client", "Client authentication failed");
                return;
            }

            bool granted;
            lock (this._lock)
            {
                switch (form["grant_type"])
                {
                    case "password":
                        granted = form["username"] == this.Username && form["password"] == this.Password;
                        break;
                    case "authorization_code":
                        // A real OAuth 2.0 server also checks that the code was issued to this
                        // client and that redirect_uri matches the authorization request. This
                        // stub only checks that the code is known and not yet used, and its codes
                        // never expire.
                        granted = form["code"] != null && this._codes.Remove(form["code"]);
                        break;
                    case "refresh_token":
                        granted = form["refresh_token"] != null && this._refreshTokens.Remove(form["refresh_token"]);
                        break;
                    default:
                        this.SendError(response, "unsupported_grant_type", "Grant type not supported");
                        return;
                }
            }
            if (!granted)
            {
                this.SendError(response, "invalid_grant", "The grant is wrong, used or expired");
                return;
            }

            string accessToken = NewValue(), refreshToken = NewValue();
            lock (this._lock)
            {
                this._accessTokens[accessToken] = DateTime.UtcNow + this.Lifetime;
                this._refreshTokens.Add(refreshToken);
            }
            this.SendJson(response, 200, new Dictionary<string, object>
            {
                { "access_token", accessToken },
                { "token_type", "Bearer" },
                { "expires_in", (int)this.Lifetime.TotalSeconds },
                { "refresh_token", refreshToken }
            });
        }

        private void IssueSession(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!this.IsUser(request.Headers["Authorization"]))
            {
                this.SendText(response, 401, "Unauthorized");
                return;
            }
            string accessToken = NewValue(), session = NewValue();
            lock (this._lock)
            {
                this._sessions[session + ":" + accessToken] = DateTime.UtcNow + this.Lifetime;
            }
            this.SendJson(response, 200, new Dictionary<string, object>
            {
                { "access_token", accessToken },
                { "session", session },
                { "username", this.Username }
            });
        }

        private void Application(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            string credential = this.AcceptedCredential(request);
            if (credential == null && !request.Url.AbsolutePath.StartsWith("/public/"))
            {
                this.SendText(response, 401, "Unauthorized: no valid credential");
                return;
            }

            response.Headers.Add("X-Upstream", "stub");
            response.SetCookie(new Cookie("upstream", Interlocked.Increment(ref this._served).ToString(), "/"));
            // Answers without a credential are chunked, the others carry Content-Length, so both framings are relayed.
            response.SendChunked = credential == null;
            this.SendText(response, 200,
                "method: " + request.HttpMethod + "\n" +
                "path: " + request.Url.PathAndQuery + "\n" +
                "content-type: " + request.ContentType + "\n" +
                "credential: " + (credential ?? "none") + "\n" +
                "body: " + body + "\n");
        }

        /// <summary>
        /// Returns basic, bearer or session for the credential the request carries and that is valid, else null.
        /// </summary>
        private string AcceptedCredential(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"];
            if (this.IsUser(authorization))
            {
                return "basic";
            }
            lock (this._lock)
            {
                if (authorization != null && authorization.StartsWith("Bearer ") &&
                    IsLive(this._accessTokens, authorization.Substring("Bearer ".Length)))
                {
                    return "bearer";
                }
                Cookie session = request.Cookies["SESSION"], token = request.Cookies["spectrum.authentication.token"];
                if (session != null && token != null && IsLive(this._sessions, session.Value + ":" + token.Value))
                {
                    return "session";
                }
            }
            return null;
        }

        private bool IsUser(string authorization)
        {
            string expected = Convert.ToBase64String(Encoding.UTF8.GetBytes(this.Username + ":" + this.Password));
            return authorization == "Basic " + expected;
        }

        private static bool IsLive(Dictionary<string, DateTime> issued, string key)
        {
            DateTime expires;
            return issued.TryGetValue(key, out expires) && expires > DateTime.UtcNow;
        }

        private static string NewValue()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private void SendError(HttpListenerResponse response, string error, string description)
        {
            this.SendJson(response, 400, new Dictionary<string, object>
            {
                { "error", error },
                { "error_description", description }
            });
        }

        private void SendJson(HttpListenerResponse response, int status, Dictionary<string, object> values)
        {
            response.ContentType = "application/json";
            this.SendText(response, status, this._json.Serialize(values));
        }

        private void SendText(HttpListenerResponse response, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            if (response.ContentType == null)
            {
                response.ContentType = "text/plain; charset=utf-8";
            }
            if (!response.SendChunked)
            {
                response.ContentLength64 = bytes.Length;
            }
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
