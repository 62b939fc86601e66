using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
namespace ProfileUnity.Public.Utility.Web
{
    /// <summary>
    /// Wrapper class over WebClient to enable Basic Authentication headers for native Profile Unity API calls
    /// </summary>
    public class WebClientWrapper : WebClient
    {
        private string BasicAuthUserToSend;
        private string BasicAuthPassToSend;
        private string BaseURL;

        /// <summary>
        /// Timeout in milliseconds. Default is 5000 (5 seconds) for Admin API calls
        /// </summary>
        public int Timeout { get; set; }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = Timeout;
            if (w is HttpWebRequest httpRequest)
            {
                // Admin web servers commonly use self-signed certificates; accepted for this client's requests only
                httpRequest.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => true;
            }
            return w;
        }

        /// <summary>
        /// "Self-Signed Cert" Flag Attached / Authentication Header Attached - <br/>
        /// 1. Example flow -> Login POST Admin API call to validate token in response to new connection. <br/>
        /// 2. Example Flow -> GET Admin Web Server Connection Profiles to manage backup routes. <br/>
        /// </summary>
        /// <param name="baseURL"></param>
        /// <param name="authUser"></param>
        /// <param name="authPass"></param>
        /// <param name="timeout">Default is 5000 for admin API calls in ms</param>
        public WebClientWrapper(string baseURL, string authUser, string authPass, int timeout = 5000)
        {
            Encoding = Encoding.UTF8;
            Headers[HttpRequestHeader.ContentType] = "application/json";
            BasicAuthUserToSend = authUser;
            BasicAuthPassToSend = authPass;
            BaseURL = baseURL;
            Timeout = timeout;
        }

        /// <summary>
        /// Flags the outbound transaction with an authorization header, full access to the clients Authorization Enum.
        /// Deserializes the response string into a single denoted object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="apiPath">i.e /users.jsp etc</param>
        /// <returns></returns>
        public T GetObjectSync<T>(string apiPath)
        {
            IncludeBasicAuthenticationHeaderWithAuthUserAndPass();

            string url = BaseURL + apiPath;
            string responseFromServer = DownloadString(url);

            return JsonConvert.DeserializeObject<T>(responseFromServer);
        }
        /// <summary>
        /// Retrieves byte[] data type
        /// </summary>
        /// <param name="apiPath"></param>
        /// <returns></returns>
        public byte[] GetDataType(string apiPath)
        {
            IncludeBasicAuthenticationHeaderWithAuthUserAndPass();

            string url = BaseURL + apiPath;
            return DownloadDataTaskAsync(url).Result;
        }
        public TRecv TransactJsonSync<TSend,TRecv>(string apiPath, TSend dataToSend, string verb = "POST")
        {
            IncludeBasicAuthenticationHeaderWithAuthUserAndPass();
            string data = JsonConvert.SerializeObject(dataToSend);
            string url = BaseURL + apiPath;

            return JsonConvert.DeserializeObject<TRecv>(UploadString(url, verb, data));
        }
        public async Task<TRecv> TransactJsonAsync<TSend, TRecv>(string apiPath, TSend dataToSend)
        {
            IncludeBasicAuthenticationHeaderWithAuthUserAndPass();
            string data = JsonConvert.SerializeObject(dataToSend);
            string url = BaseURL + apiPath;

            var result = await UploadStringTaskAsync(url, "POST", data);
            return JsonConvert.DeserializeObject<TRecv>(result);
        }


        #region Private Helper Methods

        private void IncludeBasicAuthenticationHeaderWithAuthUserAndPass()
        {
            byte[] authBytes = Encoding.ASCII.GetBytes(BasicAuthUserToSend + ":" + BasicAuthPassToSend);
            Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(authBytes);
        }

        #endregion Private Helper Methods
    }
}
