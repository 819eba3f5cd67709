using System.Net;
using Dratavo.Extensions;
using Dratavo.Net;

namespace Dratavo.FenlaLia.Common
{
    public static class CHttpUtility
    {
        #region Static Variables

        // The proxy will never change during the lifetime of the app, so not reason to look it up every time.
        private static IWebProxy _proxy;

        #endregion

        #region Static Properties

        /// <summary>
        /// Gets the proxy to use for HTTP requests
        /// </summary>
        public static IWebProxy Proxy
        {
            get
            {
                // Created lazily on first use, without locking.
                if (_proxy == null)
                {
                    _proxy = WebRequest.GetSystemWebProxy();
                    // Sends the current Windows user's credentials to authenticating proxies.
                    _proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                return _proxy;
            }
        }

        #endregion

        #region Static Functions

        /// <summary>
        /// Returns a web request for use querying the specified uri
        /// </summary>
        /// <param name="url"></param>
        public static HttpWebRequest GetHttpWebRequest(string url)
        {
            // The cast throws InvalidCastException for non-HTTP schemes, where WebRequest.Create
            // returns a different request type.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = CUtility.UserAgent;
            request.Proxy = Proxy;

            return request;
        }

        /// <summary>
        /// Returns a web client with the specified timeout
        /// </summary>
        /// <param name="timeoutInSeconds"></param>
        public static WebClientWithTimeout GetWebClient(int timeoutInSeconds)
        {
            // Shares the cached proxy and authenticates as the current Windows user.
            return new WebClientWithTimeout(timeoutInSeconds, CUtility.UserAgent) { Proxy = Proxy, UseDefaultCredentials = true };
        }

        /// <summary>
        /// Returns a web client with the default timeout
        /// </summary>
        public static WebClientWithTimeout GetWebClient()
        {
            return GetWebClient(30); //30 second timeout
        }
        #endregion
    }
}
