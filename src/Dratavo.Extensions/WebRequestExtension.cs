using System.Net;
using System.Text;

namespace Dratavo.Extensions
{
    public static class WebRequestExtension
    {
        /// <summary>
        /// POSTs formBody as a form. Redirects are not followed, so the caller can read Location;
        /// WebExceptions reach the caller.
        /// </summary>
        public static HttpWebResponse DoFormPost(this HttpWebRequest request, string formBody, int timeoutSeconds, IWebProxy proxy)
        {
            byte[] body = Encoding.UTF8.GetBytes(formBody);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.AllowAutoRedirect = false;
            request.Timeout = timeoutSeconds * 1000;
            request.Proxy = proxy;
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
