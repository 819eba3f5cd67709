/*
 * A WebClient subclass that applies per-instance settings to each request it creates. The
 * constructors store the seconds and an optional agent, and GetWebRequest copies them onto every
 * request the base class builds.
 */
using System;
using System.Net;

namespace Dratavo.Net
{
    /// <summary>
    /// A WebClient whose requests time out after the given seconds and, when given, carry a User-Agent.
    /// </summary>
    public class WebClientWithTimeout : WebClient
    {
        private readonly int _timeoutSeconds;
        private readonly string _userAgent;

        public WebClientWithTimeout(int timeoutSeconds) : this(timeoutSeconds, null)
        {
        }

        public WebClientWithTimeout(int timeoutSeconds, string userAgent)
        {
            _timeoutSeconds = timeoutSeconds;
            _userAgent = userAgent;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            // Seconds become milliseconds, so 30 gives 30000.
            request.Timeout = _timeoutSeconds * 1000;
            HttpWebRequest httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                // ReadWriteTimeout also bounds each stream read or write, which Timeout does not;
                // requests that are not HTTP get only Timeout.
                httpRequest.ReadWriteTimeout = _timeoutSeconds * 1000;
                if (_userAgent != null) httpRequest.UserAgent = _userAgent;
            }
            return request;
        }
    }
}
