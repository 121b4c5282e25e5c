/*
 * Test doubles for the page's request and response, built on System.Web's abstract HttpRequestBase
 * and HttpResponseBase so the proxy runs without a web host. ClientRequest hands the target
 * address to the proxy as the "url" query value and serves its path, body, form and cookies from
 * in-memory fields. ClientResponse collects the status, added headers, cookies and written bytes
 * so tests can read them back after the call.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;

namespace ProxyService.Tests
{
    /// <summary>
    /// The client's request as the host hands it to the page: only what the proxy reads.
    /// </summary>
    internal class ClientRequest : HttpRequestBase
    {
        private readonly string _method;
        private readonly string _pathInfo;
        private readonly NameValueCollection _query = new NameValueCollection();
        private readonly NameValueCollection _form = new NameValueCollection();
        private readonly HttpCookieCollection _cookies = new HttpCookieCollection();

        /// <summary>
        /// A null url leaves "url" out of the query, as the login and logout calls and the
        /// missing-parameter case need.
        /// </summary>
        public ClientRequest(string method, string url, string pathInfo = "")
        {
            this._method = method;
            this._pathInfo = pathInfo;
            if (url != null)
            {
                this._query["url"] = url;
            }
        }

        public Stream Body { get; set; } = new MemoryStream();
        public override string ContentType { get; set; } = "";

        public override string HttpMethod
        {
            get { return this._method; }
        }

        public override string PathInfo
        {
            get { return this._pathInfo; }
        }

        public override NameValueCollection QueryString
        {
            get { return this._query; }
        }

        /// <summary>
        /// Params returns the very collection QueryString returns, not a merge with form or
        /// cookies, so values a test puts into Params, such as an OAuth code or error, also appear
        /// in QueryString.
        /// </summary>
        public override NameValueCollection Params
        {
            get { return this._query; }
        }

        public override NameValueCollection Form
        {
            get { return this._form; }
        }

        public override Stream InputStream
        {
            get { return this.Body; }
        }

        public override HttpCookieCollection Cookies
        {
            get { return this._cookies; }
        }

        public override Uri Url
        {
            get { return new Uri("http://127.0.0.1:8080/Default.aspx" + this._pathInfo); }
        }
    }

    /// <summary>
    /// The client's response as the host hands it to the page: records what the proxy writes.
    /// </summary>
    internal class ClientResponse : HttpResponseBase
    {
        private readonly MemoryStream _output = new MemoryStream();
        private readonly HttpCookieCollection _cookies = new HttpCookieCollection();

        public NameValueCollection AddedHeaders { get; } = new NameValueCollection();
        public bool Ended { get; private set; }
        public override int StatusCode { get; set; } = 200;

        public string Body
        {
            get { return Encoding.UTF8.GetString(this._output.ToArray()); }
        }

        public override Stream OutputStream
        {
            get { return this._output; }
        }

        public override HttpCookieCollection Cookies
        {
            get { return this._cookies; }
        }

        /// <summary>
        /// NameValueCollection.Add appends, so a second header under one name is joined to the
        /// first with a comma instead of replacing it.
        /// </summary>
        public override void AddHeader(string name, string value)
        {
            this.AddedHeaders.Add(name, value);
        }

        public override void Write(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            this._output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// End only sets the flag and returns, so code after the call keeps running; tests check
        /// Ended instead.
        /// </summary>
        public override void End()
        {
            this.Ended = true;
        }
    }
}
