/*
 * Runs one proxy round trip. The target comes from the client's url query parameter and is checked
 * against the trusted base URL. The authenticator then fetches the target's response, and its
 * headers, body and cookies are copied to the client. The IRequest sets the method and body of the
 * outgoing request, while the IAuthenticator adds credentials and sends it. Failures become a
 * status and message on the client response plus a Logger entry, and the target response is closed
 * in finally once obtained.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using ProxyService.Authentication;
using ProxyService.Request;

namespace ProxyService
{
    public class ProcessRequest
    {
        private HttpRequestBase _clientRequest;
        private HttpResponseBase _clientResponse;
        private string _trustedUrl;
        private IAuthenticator _authenticator;
        private IRequest _request;

        public ProcessRequest(HttpRequestBase clientRequest, HttpResponseBase clientResponse, IRequest request, IAuthenticator authenticator, string trustedUrl)
        {
            this._clientRequest = clientRequest;
            this._clientResponse = clientResponse;
            this._trustedUrl = trustedUrl;
            this._request = request;
            try
            {
                _authenticator = authenticator;
            }
            catch (System.Net.WebException e)
            {
                var webResponse = (HttpWebResponse)e.Response;
                SendError((int)webResponse.StatusCode, e.Message + "     " + webResponse.StatusDescription);
            }
        }

        public void Process()
        {
            // QueryString covers only the address's query part, so a POST must still carry url in
            // the address rather than in the form.
            var url = _clientRequest.QueryString.Get("url");

            if (url == null)
            {
                SendError(400, "Parameter 'url' not found");
                Logger.Error("Parameter 'url' not found");
                return;
            }
            
            if (!IsTrustedUrl(url))
            {
                SendError(404, "Untrusted URL");
                Logger.Error("Untrusted URL : " + url);
                return;
            }

            WebResponse webResponse = null;

            try
            {
                webResponse = _authenticator.GetTargetResponse(_request, url);
                CopyServerResponseHeadersToClientResponse(webResponse);
                CopyServerResponseBodyToClientResponse(webResponse);
                CopyServerResponseCookiesToClientResponse(webResponse);

                return;
            }
            catch (WebException webEx)
            {
                // No response means the target never answered, e.g. a DNS or connection failure.
                // The client gets a generic 500 while the details go to the event log.
                if (webEx.Response == null)
                {
                    Logger.Error(new[]
                    {
                        "An error occurred in proxy while processing.",
                        webEx.ToString(),
                        webEx.StackTrace,
                        "Url: " + url
                    });
                    SendError(500, "An error occurred in proxy while processing.");
                }
                else
                {
                    // The target's error is passed through: the client gets the same status code,
                    // followed by the body, the exception message and the response headers as one
                    // text.
                    var errorResponse = (HttpWebResponse) webEx.Response;

                    string responseMessage;

                    // The error body is read as UTF-8, whatever charset it declares.
                    using (var responseStream =
                        new StreamReader(errorResponse.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        responseMessage = responseStream.ReadToEnd();
                    }

                    Logger.Error(new[]
                    {
                        webEx.Message,
                        this.ConvertHeadersArrayToString(errorResponse.Headers),
                        "Url: " + url, responseMessage
                    });
                    SendError((int) errorResponse.StatusCode,
                        "  " + responseMessage + "  " + webEx.Message + "  " + errorResponse.Headers.ToString());
                }
                return;
            }
            catch (Exception ex)
            {
                // Any other failure, including the wrapped exceptions OAuthAuthenticator throws,
                // becomes a generic 500.
                Logger.Error("An error occurred in proxy while processing.\n" + ex.ToString());
                SendError(500, "An error occurred in proxy while processing.");
                return;
            }
            finally
            {
                if (webResponse != null) webResponse.Close();
            }
        }

        /// <summary>
        /// Copy the cookies from serverresponse to clientresponse
        /// </summary>
        /// <param name="serverResponse"></param>
        private void CopyServerResponseCookiesToClientResponse(WebResponse serverResponse)
        {
            // Expects an HTTP response; for http and https targets WebRequest.Create gives an
            // HttpWebRequest, whose responses are HttpWebResponse.
            HttpWebResponse targetResponse = serverResponse as HttpWebResponse;
            if (targetResponse.Cookies.Count.Equals(0))
                return;

            var cookies = targetResponse.Cookies.GetEnumerator();

            while (cookies.MoveNext())
            {
                Cookie cookie = cookies.Current as Cookie;
                // Only name, value, expiry and path are carried over. Domain is left unset, so the
                // browser scopes the cookie to the proxy's own host.
                HttpCookie clientCookie = new HttpCookie(cookie.Name, cookie.Value)
                {
                    Expires = cookie.Expires,
                    Path = cookie.Path
                };
                _clientResponse.Cookies.Add(clientCookie);
            }
        }

        private void CopyServerResponseHeadersToClientResponse(WebResponse serverResponse)
        {
            WebHeaderCollection serverResponseHeaders = serverResponse.Headers;

            foreach (string h in serverResponseHeaders.Keys)
            {
                // Content-Length and Transfer-Encoding are dropped because ASP.NET frames the body
                // it writes itself, and the copied values could contradict the bytes actually
                // sent.
                if (ShouldResponseHeaderBeExcluded(h))
                    continue;

                _clientResponse.AddHeader(h, serverResponseHeaders.Get(h));
            }
        }

        private void CopyServerResponseBodyToClientResponse(WebResponse serverResponse)
        {
            // Streams the body in 1 KB chunks until Read returns 0, so large responses are never
            // held whole in memory; e.g. 2500 bytes may arrive as 1024, 1024 and 452.
            byte[] buffer = new byte[1024];

            Stream responseStreamFromServer = serverResponse.GetResponseStream();
            Stream responseStreamToClient = _clientResponse.OutputStream;

            int read = 0;

            while ((read = responseStreamFromServer.Read(buffer, 0, buffer.Length)) > 0)
            {
                responseStreamToClient.Write(buffer, 0, read);
            }
        }

        private void SendError(int code, string message, string StackTrace)
        {
            _clientResponse.StatusCode = code;
            _clientResponse.Write(message);
            _clientResponse.Write(StackTrace);
        }

        private void SendError(int code, string message)
        {
            SendError(code, message, "");
        }

        private bool IsTrustedUrl(string url)
        {
            // A plain text-prefix test runs first. An empty trusted base passes it and is accepted
            // for any url, skipping the checks below.
            if (!url.StartsWith(this._trustedUrl))
                return false;
            if (this._trustedUrl.Length == 0)
                return true;

            Uri target, trusted;
            // Both values must parse as absolute URIs, so relative targets are refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) ||
                !Uri.TryCreate(this._trustedUrl, UriKind.Absolute, out trusted))
                return false;

            // Scheme, host and port must match, ignoring case. This refuses a target whose text
            // starts with the base but whose host name carries on past it, e.g. extra host
            // characters after the base's host.
            if (Uri.Compare(target, trusted, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                    StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            // Targets that carry user:password@ info are refused even when the host matches.
            if (!string.IsNullOrEmpty(target.UserInfo))
                return false;

            // Last, the path must start with the trusted path, compared ordinally; e.g. the
            // trusted path /api/ accepts /api/items but not /other.
            return target.AbsolutePath.StartsWith(trusted.AbsolutePath, StringComparison.Ordinal);
        }

        private string ConvertHeadersArrayToString(WebHeaderCollection headerCollection)
        {
            string result = "";
            foreach (var v in headerCollection)
            {
                result += v + ": " + headerCollection[(string)v] + Environment.NewLine;
            }
            return result;
        }

        private bool ShouldResponseHeaderBeExcluded(string header)
        {
            if (String.Compare(header, "Content-Length", true) == 0)
            {
                return true;
            }

            if (String.Compare(header, "Transfer-Encoding", true) == 0)
            {
                return true;
            }

            return false;
        }
    }
    
}
