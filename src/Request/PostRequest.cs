/*
 * Builds the outgoing POST to the target and carries the client's body over in one of two ways.
 * Parsed form fields are re-encoded into a urlencoded body without the url field. Otherwise the
 * raw input stream and its content type are copied byte for byte.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace ProxyService.Request
{
    /// <summary>
    /// Handles the POST request...
    /// </summary>
    public class PostRequest : IRequest
    {
        public PostRequest(HttpRequestBase clientRequest, HttpResponseBase clientResponse, WebRequestFactory webRequestFactory)
            : base(clientRequest, clientResponse, webRequestFactory) { }

        public override WebRequest CreateServerRequest(string serverRequestUrl)
        {
            var serverRequest = WebRequestFactory.CreateWebRequest(serverRequestUrl);
            serverRequest.Method = "POST";

            CopyPostBodyToServerRequest(serverRequest);

            return serverRequest;
        }

        private void CopyPostBodyToServerRequest(WebRequest serverRequest)
        {
            // ASP.NET fills Form only for form-encoded or multipart bodies, so JSON or XML posts
            // take the raw-copy branch.
            if (ClientRequest.Form.Count > 0)
            {
                // ASCII is enough here because every key and value is already percent-encoded from
                // UTF-8 bytes.
                byte[] buffer = Encoding.ASCII.GetBytes(CopyFormParametersToString(ClientRequest.Form));

                serverRequest.ContentType = "application/x-www-form-urlencoded";

                using (Stream stream = serverRequest.GetRequestStream())
                {
                    stream.Write(buffer, 0, buffer.Length);
                }
            }
            else
            {
                CopyEntireClientPostBodyToServerRequest(serverRequest);
            }
        }

        private string CopyFormParametersToString(NameValueCollection nameValueCollection)
        {
            var stringBuilder = new StringBuilder();
            var count = 0;

            foreach (var nameValueCollectionKey in nameValueCollection.AllKeys)
            {
                // Repeated keys produce one pair per value, so tag=x and tag=y are both sent.
                foreach (var value in nameValueCollection.GetValues(nameValueCollectionKey))
                {
                    // The url field names the proxy target, so it is left out of the forwarded
                    // body.
                    if (!"url".Equals(nameValueCollectionKey))
                    {
                        // The counter places '&' only between pairs; e.g. a=1, url=x, b=2 gives
                        // "a=1&b=2".
                        if (count++ > 0)
                            stringBuilder.Append("&");
                        stringBuilder.Append(HttpUtility.UrlEncode(nameValueCollectionKey, Encoding.UTF8));
                        stringBuilder.Append("=");
                        stringBuilder.Append(HttpUtility.UrlEncode(value, Encoding.UTF8));
                    }
                }
            }

            return stringBuilder.ToString();
        }

        private void CopyEntireClientPostBodyToServerRequest(WebRequest serverRequest)
        {
            byte[] buffer = new byte[1024];

            // The client's content type is kept so the target can parse the raw body.
            serverRequest.ContentType = ClientRequest.ContentType;

            using (Stream requestStreamToServer = serverRequest.GetRequestStream())
            {
                Stream requestStreamFromClient = ClientRequest.InputStream;

                int read = 0;

                while ((read = requestStreamFromClient.Read(buffer, 0, buffer.Length)) > 0)
                {
                    requestStreamToServer.Write(buffer, 0, read);
                }
            }
        }
    }
}
