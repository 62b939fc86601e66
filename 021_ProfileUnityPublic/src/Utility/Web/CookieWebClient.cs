/*
 * A WebClient whose requests all share one cookie container owned by the instance, so the session
 * cookie set by the login response in Authenticate goes out again on later Delete, GetCookie and
 * upload calls. Authenticate needs Credentials holding a NetworkCredential and a set BaseAddress.
 * GetWebRequest attaches the container and the timeout, and GetUri builds URIs and folds in
 * QueryString.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;

// ReSharper disable VirtualMemberCallInConstructor
namespace ProfileUnity.Public.Utility.Web
{
    public class CookieWebClient : WebClient
    {
        // A cookie container owned by this client and present on every outbound request.
        private readonly CookieContainer _outboundCookies = new CookieContainer();

        /// <summary>
        /// Milliseconds, applied to each request in GetWebRequest; the default 60 * 1000 is one
        /// minute.
        /// </summary>
        public int Timeout { get; set; } = 60 * 1000;

        public void Authenticate(string address = "login")
        {
            // Starts as a failure code, so if no request can be created the method still ends in
            // AuthenticationFailedException.
            var statusResult = HttpStatusCode.BadRequest;
            if (!(Credentials is NetworkCredential networkCredential))
            {
                return;
            }

            var username = networkCredential.UserName;
            // The stored password is URL-decoded first, so "a%2Fb" is sent as "a/b".
            var password = HttpUtility.UrlDecode(networkCredential.Password);

            // Backslashes are doubled before quotes are escaped; the reverse order would double
            // the backslash just added, turning a"b into a\\"b instead of a\"b.
            var escapedUsername = username.Replace(@"\", @"\\").Replace("\"", "\\\"");
            var escapedPassword = password.Replace(@"\", @"\\").Replace("\"", "\\\"");
            var request = GetWebRequest(new Uri(Path.Combine(BaseAddress, address)));
            if (request != null)
            {
                var body = @"{{username:""{0}"",password:""{1}""}}".F(escapedUsername, escapedPassword);
                request.ContentType = "application/json";
                request.Method = "POST";
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }
                try
                {
                    using (var response = GetWebResponse(request))
                    {
                        var httpResponse = (HttpWebResponse)response;
                        if (httpResponse != null)
                            statusResult = httpResponse.StatusCode;
                    }
                }
                catch (WebException ex)
                {
                    // An HTTP error status such as 401 arrives as a WebException carrying the
                    // response; its code is kept and fails the OK check below, while errors
                    // without a response are rethrown.
                    if (!(ex.Response is HttpWebResponse responseException))
                        throw;
                    statusResult = responseException.StatusCode;
                }
            }

            if (statusResult != HttpStatusCode.OK)
            {
                throw new AuthenticationFailedException();
            }
        }

        /// <summary>
        /// Sends a DELETE to GetUri(address) and returns the response body as bytes, or null when
        /// there is no response stream; error statuses surface as GetResponse's WebException.
        /// </summary>
        public byte[] Delete(string address)
        {
            var uri = GetUri(address);
            var webRequest = (HttpWebRequest) GetWebRequest(uri);

            if (webRequest == null)
                throw new NullReferenceException("Web Request is null.");

            webRequest.Method = "DELETE";
            webRequest.KeepAlive = true;
            webRequest.Credentials = Credentials;
            WebResponse webResponse = null;
            try
            {
                webResponse = webRequest.GetResponse();
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (var ms = new MemoryStream())
                        {
                            responseStream.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                }
            }
            finally
            {
                webResponse?.Close();
            }
            return null;
        }

        /// <summary>
        /// A call to this method with a parameterless Uri should be made first in order to set the cookie obtained as the credential for subsequent calls
        /// </summary>
        /// <returns></returns>
        public Cookie GetCookie()
        { 
           // An empty address resolves to BaseAddress itself, plus QueryString when set. The
           // cookie returned is the first the shared container holds for that URI, which can be
           // one stored by Authenticate; with none, the [0] index throws
           // ArgumentOutOfRangeException.
           var uri = GetUri("");
           var webRequest = (HttpWebRequest) GetWebRequest(uri);

           if (webRequest == null)
               throw new NullReferenceException("Web Request is null.");

           webRequest.Method = "GET";
           webRequest.KeepAlive = true;
           webRequest.Credentials = Credentials;
           WebResponse webResponse = null;
           try
           {
               webResponse = webRequest.GetResponse();
               return webRequest.CookieContainer.GetCookies(webRequest.RequestUri)[0];
           }
           finally
           {
               webResponse?.Close();
           }
        }

        public string PostAsJson(string address, object o)
        {
            return PostAsJson(address, "POST", o);
        }

        public string PostAsJson(string address, string method, object o)
        {
            Headers[HttpRequestHeader.ContentType] = "application/json";
            return UploadString(address, method, o.ToJson(false, true, false, false));
        }

        /// <summary>
        /// Every request passes through here, including those made by WebClient's own upload and
        /// download methods; it returns null only when the base does.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest) base.GetWebRequest(address);
            if (request == null)
                return null;
            request.Timeout = Timeout;
            // Unconditional, so each request's cookies are exactly the ones this client recorded.
            request.CookieContainer = _outboundCookies;
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            return base.GetWebResponse(request);
        }

        private Uri GetUri(string address)
        {
            var uri = new Uri(new Uri(BaseAddress), address);
            if (uri.Query == string.Empty && QueryString != null)
            {
                var b = new StringBuilder();
                var delimiter = string.Empty;
                for (var i = 0; i < QueryString.Count; i++)
                {
                    b.Append(delimiter + QueryString.AllKeys[i] + "=" + QueryString[i]);
                    delimiter = "&";
                }
                uri = new UriBuilder(uri) { Query = b.ToString() }.Uri;
            }
            return uri;
        }
    }
}
