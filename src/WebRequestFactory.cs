/*
 * Creates outgoing web requests and checks token-server responses; both methods are virtual so
 * tests can substitute them.
 */
using System;
using System.Net;

namespace ProxyService
{
    public class WebRequestFactory
    {

		static WebRequestFactory()
        {
            // Runs once, before the class is first used, and sets the process-wide
            // ServicePointManager protocols to TLS 1.0, 1.1 and 1.2 for every outgoing HTTPS
            // connection.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public virtual WebRequest CreateWebRequest(string url)
        {
            var uri = new Uri(url);
            return WebRequest.Create(uri);
        }

        public virtual void TestForValidResponse(WebResponse httpresp)
        {
            var targetResponse = httpresp as HttpWebResponse;
            if (!HttpStatusCode.OK.Equals(targetResponse.StatusCode))
            {
                throw new WebException("Error while attempting to validate with OauthServer." +
                                       "Request failed with with status " + targetResponse.StatusCode + " " +
                                       targetResponse.StatusDescription);
            }
        }

    }
}
