/*
 * xUnit tests that run the proxy's request pipeline against a private UpstreamServer started on a
 * free loopback port for each test instance and stopped in Dispose. The constructor derives the
 * settings from that server's address, user and client credentials. Tests change single settings
 * or stub properties, then call Relay, which builds a GetRequest or PostRequest, wraps it in
 * ProcessRequest with the chosen authenticator and returns the recorded ClientResponse. OAuth
 * login and logout are driven by calling OAuthAuthenticator directly through OAuth and Login.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using ProxyService.Authentication;
using ProxyService.Authentication.Basic;
using ProxyService.Authentication.OAuth;
using ProxyService.Authentication.Open;
using ProxyService.Authentication.TokenManagement;
using ProxyService.Request;
using Stubs.Upstream;
using Xunit;

// OAuthAuthenticator caches its token in a static field, and every test has its own stub upstream.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProxyService.Tests
{
    /// <summary>
    /// Each job of shared/JOBS.md, run as _Default.Page_Load joins the parts, against the stub upstream.
    /// </summary>
    public class ProxyTests : IDisposable
    {
        private readonly UpstreamServer _upstream;
        private readonly NameValueCollection _settings;

        public ProxyTests()
        {
            // Each test binds its own port, so the stub's default 8081 need not be free.
            this._upstream = new UpstreamServer { Port = FreePort() };
            this._upstream.Start();
            this._settings = new NameValueCollection
            {
                { "trusted.base.url", this._upstream.BaseUrl },
                { "anonymous_username", this._upstream.Username },
                { "anonymous_password", this._upstream.Password },
                { "token_url", this._upstream.BaseUrl + "oauth/token" },
                { "authorization_url", this._upstream.BaseUrl + "oauth/authorize" },
                { "client_username", this._upstream.ClientId },
                { "client_password", this._upstream.ClientSecret }
            };
            // Drops the application token that an earlier test left in OAuthAuthenticator's cache.
            this.OAuth(new ClientRequest("GET", null, "/logout"), new ClientResponse());
        }

        public void Dispose()
        {
            this._upstream.Stop();
        }

        [Fact]
        public void OpenGetRelaysBodyHeadersAndCookies()
        {
            // The stub serves /public/ paths without a credential, so this case needs no
            // authentication.
            var response = this.Relay(this.Get("public/hello?x=1"), r => new OpenAuthentication());

            Assert.Equal(200, response.StatusCode);
            Assert.Contains("method: GET\npath: /public/hello?x=1\n", response.Body);
            Assert.Equal("stub", response.AddedHeaders["X-Upstream"]);
            Assert.StartsWith("upstream=", response.AddedHeaders["Set-Cookie"]);
            // The stub chunks answers that carry no credential, so this checks that the proxy does
            // not pass Transfer-Encoding on to the client.
            Assert.Null(response.AddedHeaders["Transfer-Encoding"]);
        }

        /// <summary>
        /// In the form case the proxy is expected to drop the url field and re-encode the rest, so
        /// "x y" arrives as x+y under application/x-www-form-urlencoded. A text/plain body is
        /// expected unchanged, url=zzz included.
        /// </summary>
        [Theory]
        [InlineData(true, "content-type: application/x-www-form-urlencoded\ncredential: session\nbody: a=1&b=x+y\n")]
        [InlineData(false, "content-type: text/plain\ncredential: session\nbody: a=1&b=x y&url=zzz\n")]
        public void PostRelaysFormWithoutUrlFieldAndOtherBodiesAsTheyAre(bool isForm, string expected)
        {
            // With token_url at the stub's root, the expected "credential: session" shows
            // TokenAuthenticator reaching the stub's session endpoint under that root.
            this._settings["token_url"] = this._upstream.BaseUrl;
            var client = new ClientRequest("POST", this._upstream.BaseUrl + "app/p");
            if (isForm)
            {
                // Only Form is filled and Body stays an empty stream, so the upstream body can
                // only come from the proxy's own encoding of Form.
                client.Form.Add(HttpUtility.ParseQueryString("a=1&b=x y&url=zzz"));
            }
            else
            {
                client.Body = new MemoryStream(Encoding.UTF8.GetBytes("a=1&b=x y&url=zzz"));
                client.ContentType = "text/plain";
            }

            var response = this.Relay(client, r => new TokenAuthenticator(this._settings));

            Assert.Equal(200, response.StatusCode);
            Assert.Contains("method: POST\n", response.Body);
            Assert.Contains(expected, response.Body);
        }

        /// <summary>
        /// Fill swaps {B} and {P} for the stub's base URL and port. The refused cases cover a
        /// scheme other than the trusted one, a host that merely begins with the trusted host, a
        /// user-info part in front of the host, and a ".." segment climbing out of the trusted
        /// path.
        /// </summary>
        [Theory]
        [InlineData("{B}", null, 400, "Parameter 'url' not found")]
        [InlineData("{B}", "https://127.0.0.1:{P}/public/x", 404, "Untrusted URL")]
        [InlineData("http://localhost", "http://localhostile/public/x", 404, "Untrusted URL")]
        [InlineData("http://localhost", "http://localhost:x@localhost/public/x", 404, "Untrusted URL")]
        [InlineData("{B}public/", "{B}public/../app/x", 404, "Untrusted URL")]
        public void RefusesMissingOrUntrustedUrl(string trusted, string url, int status, string message)
        {
            this._settings["trusted.base.url"] = this.Fill(trusted);

            var response = this.Relay(new ClientRequest("GET", this.Fill(url)), r => new OpenAuthentication());

            Assert.Equal(status, response.StatusCode);
            Assert.Equal(message, response.Body);
        }

        [Theory]
        [InlineData("reachable", 401, "  Unauthorized: no valid credential  ")]
        [InlineData("unreachable", 500, "An error occurred in proxy while processing.")]
        [InlineData("no token", 500, "An error occurred in proxy while processing.")]
        public void UpstreamErrorsAreRelayedAndProxyErrorsNotDetailed(string upstream, int status, string message)
        {
            if (upstream == "unreachable")
            {
                // FreePort returns a port whose listener it has already stopped, so nothing
                // answers there.
                this._settings["trusted.base.url"] = "http://127.0.0.1:" + FreePort() + "/";
            }
            // The token service's path answers with the stub's open page, which is no token.
            this._settings["token_url"] = this._upstream.BaseUrl + "public";

            // Only the "no token" case uses TokenAuthenticator; the other two send no credential,
            // so the reachable case meets the stub's 401 for app/x.
            var response = this.Relay(
                new ClientRequest("GET", this._settings["trusted.base.url"] + "app/x"),
                r => upstream == "no token" ? (IAuthenticator)new TokenAuthenticator(this._settings) : new OpenAuthentication());

            Assert.Equal(status, response.StatusCode);
            // The relayed 401 is compared only over the expected text's length, padding included;
            // the 500 cases must carry just the generic message, with no detail of the cause.
            Assert.Equal(message, status == 500 ? response.Body : response.Body.Substring(0, message.Length));
        }

        [Fact]
        public void BasicSendsTheAnonymousCredentials()
        {
            // The stub accepts Basic only for its own Username and Password, which the settings
            // copy as anonymous_username and anonymous_password.
            var response = this.Relay(this.Get("app/x"), r => new BasicAuthenticator(this._settings));

            Assert.Equal(200, response.StatusCode);
            Assert.Contains("credential: basic\n", response.Body);
            // Credentialed answers from the stub carry Content-Length; the proxy is expected not
            // to add it as a header of its own.
            Assert.Null(response.AddedHeaders["Content-Length"]);
        }

        [Fact]
        public void OAuth2SendsTheApplicationTokenAndRefreshesItOn401()
        {
            // A one-second lifetime makes the first token expire during the 1.2 s sleep, so the
            // second relay meets the stub's 401 and needs a fresh token. The &, =, + and % in the
            // password check that the token request's form is encoded, since the stub decodes it
            // with ParseQueryString.
            this._upstream.Lifetime = TimeSpan.FromSeconds(1);
            this._upstream.Password = this._settings["anonymous_password"] = "anonymous&secret=+%";
            var client = this.Get("app/x");

            Assert.Contains("credential: bearer\n", this.Relay(client, r => this.OAuth(client, r)).Body);
            Thread.Sleep(1200);
            var response = this.Relay(client, r => this.OAuth(client, r));

            Assert.Equal(200, response.StatusCode);
            Assert.Contains("credential: bearer\n", response.Body);
        }

        [Fact]
        public void OAuth2TokenWithoutRefreshTokenIsRead()
        {
            var json = new JavaScriptSerializer();
            // With TokenJSConverter registered, access_token is expected in Token, and the absent
            // refresh_token must give null rather than an error.
            json.RegisterConverters(new[] { new TokenJSConverter() });

            var token = json.Deserialize<AccessToken>("{\"access_token\":\"t1\",\"token_type\":\"Bearer\",\"expires_in\":60}");

            Assert.Equal("t1", token.Token);
            Assert.Null(token.RefreshToken);
        }

        /// <summary>
        /// With neither error nor code, login must redirect to the authorization server with state
        /// "auth". With an error, the test expects it HTML-encoded in a 401 body when
        /// login_failure_url is null, or URL-encoded onto that URL with a 302.
        /// </summary>
        [Theory]
        [InlineData(null, null, 302, "{B}oauth/authorize?response_type=code&client_id=proxy-client&state=auth")]
        [InlineData("access_denied&more", null, 401, "access_denied&amp;more")]
        [InlineData("access_denied&more", "http://failed/", 302, "http://failed/?error=access_denied%26more")]
        public void OAuth2LoginRedirectsToTheServerOrAnswersItsError(string error, string failureUrl, int status, string answer)
        {
            this._settings["login_failure_url"] = failureUrl;
            this._settings["logout_success_url"] = "http://logged-out/";
            var client = new ClientRequest("GET", null, "/login");
            // A null error still stores the key, with a null value, in the collection Params and
            // QueryString share.
            client.Params["error"] = error;
            var response = new ClientResponse();

            this.OAuth(client, response);

            Assert.True(response.Ended);
            Assert.Equal(status, response.StatusCode);
            Assert.Equal(this.Fill(answer), status == 302 ? response.AddedHeaders["Location"] : response.Body);
        }

        [Fact]
        public void OAuth2LoginExchangesTheCodeAndUsesThatToken()
        {
            this._settings["login_success_url"] = "http://logged-in/";
            this._settings["logout_success_url"] = "http://logged-out/";
            var response = this.Login();

            Assert.True(response.Ended);
            Assert.Equal(302, response.StatusCode);
            Assert.Equal("http://logged-in/", response.AddedHeaders["Location"]);
            // The code grant leaves the token in OAuthAuthenticator's static cache, so a new
            // authenticator uses it although Login made the password grant fail.
            var client = this.Get("app/x");
            Assert.Contains("credential: bearer\n", this.Relay(client, r => this.OAuth(client, r)).Body);
        }

        [Fact]
        public void OAuth2LogoutDropsTheToken()
        {
            this.Login();
            var response = new ClientResponse();

            this.OAuth(new ClientRequest("GET", null, "/logout"), response);

            Assert.True(response.Ended);
            Assert.Equal(200, response.StatusCode);
            Assert.Equal("success", response.Body);
            // Only the password grant, refused here, could give a token now.
            Assert.Throws<WebException>(() => this.OAuth(this.Get("app/x"), new ClientResponse()));
        }

        [Fact]
        public void TokenCookiesAreSetReusedAndRenewedAfter401()
        {
            this._settings["token_url"] = this._upstream.BaseUrl;
            var first = this.Relay(this.Get("app/x"), r => new TokenAuthenticator(this._settings));
            Assert.Contains("credential: session\n", first.Body);
            // Cookies taken over from the upstream are expected without a domain.
            Assert.Null(first.Cookies["upstream"].Domain);
            // The stub's values are 32 lowercase hex characters, so this length shows the session
            // came from the stub.
            Assert.Equal(32, first.Cookies[TokenAuthenticator.SESSION_COOKIE_NAME].Value.Length);

            // Sending both cookies back is expected to reuse that session, so no new session
            // cookie may be set.
            var again = this.Get("app/x");
            again.Cookies.Add(first.Cookies[TokenAuthenticator.SESSION_COOKIE_NAME]);
            again.Cookies.Add(first.Cookies[TokenAuthenticator.SPECTRUM_AUTHENTICATION_COOKIE_NAME]);
            var reused = this.Relay(again, r => new TokenAuthenticator(this._settings));
            Assert.Contains("credential: session\n", reused.Body);
            Assert.DoesNotContain(TokenAuthenticator.SESSION_COOKIE_NAME, reused.Cookies.AllKeys);

            // The stub answers 401 to unknown values, so the proxy is expected to fetch a new
            // session and retry, ending with 200 and a fresh cookie.
            var stale = this.Get("app/x");
            stale.Cookies.Add(new HttpCookie(TokenAuthenticator.SESSION_COOKIE_NAME, "old"));
            stale.Cookies.Add(new HttpCookie(TokenAuthenticator.SPECTRUM_AUTHENTICATION_COOKIE_NAME, "old"));
            var renewed = this.Relay(stale, r => new TokenAuthenticator(this._settings));
            Assert.Equal(200, renewed.StatusCode);
            Assert.NotEqual("old", renewed.Cookies[TokenAuthenticator.SESSION_COOKIE_NAME].Value);
        }

        [Theory]
        [InlineData("authorization_url")]
        [InlineData("token_url")]
        public void MissingOAuthSettingIsNamed(string name)
        {
            // Without the key the settings return null for it, and the exception message is
            // expected to name the key in quotes.
            this._settings.Remove(name);

            var e = Assert.Throws<SettingsPropertyNotFoundException>(
                () => this.OAuth(this.Get("app/x"), new ClientResponse()));

            Assert.Contains("'" + name + "'", e.Message);
        }

        /// <summary>
        /// Runs the client's request through ProcessRequest as _Default.Page_Load does.
        /// </summary>
        private ClientResponse Relay(ClientRequest client, Func<ClientResponse, IAuthenticator> authenticator)
        {
            // The response is made before the authenticator factory runs so OAuthAuthenticator can
            // be handed the same object. Only POST gets a PostRequest; every other method gets a
            // GetRequest.
            var response = new ClientResponse();
            var factory = new WebRequestFactory();
            IRequest request = client.HttpMethod == "POST"
                ? (IRequest)new PostRequest(client, response, factory)
                : new GetRequest(client, response, factory);
            new ProcessRequest(client, response, request, authenticator(response), this._settings["trusted.base.url"])
                .Process();
            return response;
        }

        private OAuthAuthenticator OAuth(ClientRequest client, ClientResponse response)
        {
            return new OAuthAuthenticator(this._settings, client, response);
        }

        /// <summary>
        /// Follows /login to the authorization server and back with its code, with the password grant refused.
        /// </summary>
        private ClientResponse Login()
        {
            this._settings["anonymous_password"] = "wrong";
            var redirect = new ClientResponse();
            this.OAuth(new ClientRequest("GET", null, "/login"), redirect);
            // AllowAutoRedirect is off so the stub's 302 is read, not followed; its Location
            // carries the code and state.
            var authorize = (HttpWebRequest)WebRequest.Create(redirect.AddedHeaders["Location"]);
            authorize.AllowAutoRedirect = false;
            string back;
            using (var answer = authorize.GetResponse())
            {
                back = answer.Headers["Location"];
            }

            var client = new ClientRequest("GET", null, "/login");
            // The stub accepts each code once, and the code goes into Params, which ClientRequest
            // shares with QueryString.
            client.Params["code"] = HttpUtility.ParseQueryString(new Uri(back).Query)["code"];
            var response = new ClientResponse();
            this.OAuth(client, response);
            return response;
        }

        private ClientRequest Get(string path)
        {
            return new ClientRequest("GET", this._upstream.BaseUrl + path);
        }

        private string Fill(string text)
        {
            // A null text stays null, so the missing-url case reaches ClientRequest with a null
            // url.
            return text?.Replace("{B}", this._upstream.BaseUrl).Replace("{P}", this._upstream.Port.ToString());
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free loopback port; the listener is stopped at
        /// once so the stub can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
